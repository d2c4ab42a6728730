/*
 * Builds a trial balance by loading the account tree with the soft-delete filter off and summing
 * journal postings per account, cumulatively to the report end and, when a start date is given, to
 * just before it. Each account's sums go through BuildAccountAmounts. The results are then either
 * kept per account or rolled up to the requested tree level by walking parent links. Postings
 * whose account is not in the loaded tree collect into one unmapped row. A rounding row is added
 * when the net debit is zero but the debit and credit column totals still differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Journal;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
	/// <summary>
	/// Returns a failed result before any query when the level or date range is invalid. The
	/// truncate flag decides whether the 5000-row cap may apply.
	/// </summary>
	private async Task<ResultDto<TrialBalanceDto>> GetTrialBalanceCoreAsync(GetTrialBalanceInput input, bool truncate)
	{
		// A null level means no rollup: each account keeps its own row. Any other value must lie
		// between 1 and 6.
		if (input.Level is < 1 or > 6)
		{
			return Result.Fail<TrialBalanceDto>(_localizer["TrialBalanceInvalidLevel"]).ToResultDto();
		}

		DateTime? dateFrom = input.DateFrom?.Date;
		DateTime? dateTo = input.DateTo?.Date;
		// The range is checked only when both ends are given, and only after both are cut to whole
		// days.
		if (dateFrom != null && dateTo != null && dateFrom.Value > dateTo.Value)
		{
			return Result.Fail<TrialBalanceDto>(_localizer["TrialBalanceInvalidDateRange"]).ToResultDto();
		}

		// Moves the end to the last tick of the day, so every posting made during DateTo (or AsOf,
		// when DateTo is null) is counted.
		DateTime? requestDateTo = dateTo != null
			? dateTo.Value.AddDays(1).AddTicks(-1)
			: input.AsOf?.Date.AddDays(1).AddTicks(-1);

		var branchScope = BranchScope.From(input.BranchIds, input.IncludeUnassignedBranch);

		List<TrialBalanceAccount> accounts;
		// Soft-deleted accounts are loaded so that postings on them still map to an account
		// instead of falling into the unmapped row.
		using (DataFilter.Disable<ISoftDelete>())
		{
			accounts = await (await _accountRepository.GetQueryableAsync()).Select(a => new TrialBalanceAccount
			{
				Id = a.Id,
				ParentId = a.ParentId,
				Code = a.Code,
				ArabicName = a.ArabicName,
				EnglishName = a.EnglishName,
				AccountType = a.AccountType,
				IsPostable = a.IsPostable,
				IsDeleted = a.IsDeleted
			}).ToListAsync();
		}

		var accountById = accounts.ToDictionary(a => a.Id);
		var levelCache = BuildLevelCache(accountById);
		var hasChildren = accounts.Where(a => a.ParentId != null).Select(a => a.ParentId!.Value).ToHashSet();

		// The movement sums are cumulative up to the report end, not limited to the period. They
		// go to BuildAccountAmounts together with the opening sums.
		var movementQuery = (await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
		{
			RequestDateTo = requestDateTo,
			BranchIds = branchScope.BranchIds,
			IncludeUnassignedBranch = branchScope.IncludeUnassigned
		})).Value.AsNoTracking();
		var movementSums = await SumByAccountAsync(movementQuery);
		Dictionary<Guid, AccountSum> openingSums;
		if (dateFrom != null)
		{
			var openingQuery = (await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
			{
				RequestDateTo = dateFrom.Value.AddTicks(-1),
				BranchIds = branchScope.BranchIds,
				IncludeUnassignedBranch = branchScope.IncludeUnassigned
			})).Value.AsNoTracking();
			openingSums = await SumByAccountAsync(openingQuery);
		}
		else
		{
			openingSums = new Dictionary<Guid, AccountSum>();
		}

		var ownAmounts = new Dictionary<Guid, AccountAmounts>();
		var unmappedAmounts = AccountAmounts.Zero;
		var hasUnmapped = false;
		// Taking the union also covers accounts that have postings only before the period.
		foreach (var accountId in movementSums.Keys.Union(openingSums.Keys))
		{
			var amounts = BuildAccountAmounts(
				movementSums.GetValueOrDefault(accountId),
				openingSums.GetValueOrDefault(accountId),
				input.ShowGrossSubtreeBalances);

			// Mapped accounts keep only non-zero amounts. Ids with no loaded account are merged
			// into a single unmapped total.
			if (accountById.ContainsKey(accountId))
			{
				if (!amounts.IsZero) ownAmounts[accountId] = amounts;
			}
			else
			{
				hasUnmapped = true;
				unmappedAmounts += amounts;
			}
		}

		var rollupAmounts = new Dictionary<Guid, AccountAmounts>();
		// With no level, zero rows are seeded only for postable, non-deleted accounts. Real
		// amounts then overwrite those seeds.
		if (input.Level == null)
		{
			if (input.ShowZeroRows)
			{
				foreach (var account in accounts.Where(a => a.IsPostable && !a.IsDeleted))
				{
					rollupAmounts[account.Id] = AccountAmounts.Zero;
				}
			}

			foreach (var (accountId, amounts) in ownAmounts)
			{
				rollupAmounts[accountId] = amounts;
			}
		}
		else
		{
			int level = input.Level.Value;
			if (input.ShowZeroRows)
			{
				foreach (var account in accounts.Where(a => !a.IsDeleted && levelCache[a.Id] == level))
				{
					rollupAmounts[account.Id] = AccountAmounts.Zero;
				}
			}

			foreach (var (accountId, amounts) in ownAmounts)
			{
				var ancestor = accountById[accountId];
				// Climbs while the account is deeper than the target level, stopping at a root or
				// at a parent that was not loaded. For example, with level 2 a level-4 account
				// climbs twice, to its level-2 ancestor. Accounts already at or above the level
				// stay as they are.
				while (levelCache[ancestor.Id] > level && ancestor.ParentId != null && accountById.TryGetValue(ancestor.ParentId.Value, out var parent))
				{
					ancestor = parent;
				}

				// Several descendants that reach the same ancestor are added together.
				rollupAmounts[ancestor.Id] = rollupAmounts.TryGetValue(ancestor.Id, out var existing)
					? existing + amounts
					: amounts;
			}
		}

		var lines = new List<TrialBalanceLineDto>();
		decimal netOpening = 0;
		decimal netMovement = 0;
		decimal netClosing = 0;
		foreach (var (accountId, amounts) in rollupAmounts)
		{
			if (!accountById.TryGetValue(accountId, out var account))
			{
				continue;
			}

			if (!input.ShowZeroRows && amounts.IsZero)
			{
				continue;
			}

			// These are net debit totals. They are used only to decide whether a rounding row is
			// needed.
			netOpening += amounts.OpeningDebit - amounts.OpeningCredit;
			netMovement += amounts.MovementDebit - amounts.MovementCredit;
			netClosing += amounts.ClosingDebit - amounts.ClosingCredit;

			lines.Add(BuildTrialBalanceLine(account, levelCache[accountId], amounts, hasChildren.Contains(accountId), input.ShowGrossSubtreeBalances));
		}

		// The unmapped row is shown only if some posting was unmapped, and then only when its
		// total is non-zero or zero rows were requested. Its level falls back to 6 in detail mode.
		if (hasUnmapped && (!unmappedAmounts.IsZero || input.ShowZeroRows))
		{
			var unmapped = new TrialBalanceLineDto
			{
				AccountId = Guid.Empty,
				Code = string.Empty,
				ArabicName = _localizer["TrialBalanceUnmapped"],
				EnglishName = _localizer["TrialBalanceUnmapped"],
				AccountType = AccountTypeEnum.Asset,
				Level = input.Level ?? 6,
				IsHeading = false
			};
			FillAmounts(unmapped, unmappedAmounts, input.ShowGrossSubtreeBalances);
			netOpening += unmappedAmounts.OpeningDebit - unmappedAmounts.OpeningCredit;
			netMovement += unmappedAmounts.MovementDebit - unmappedAmounts.MovementCredit;
			netClosing += unmappedAmounts.ClosingDebit - unmappedAmounts.ClosingCredit;
			lines.Add(unmapped);
		}

		// Ordinal ordering puts the unmapped row, whose code is empty, first.
		var ordered = lines.OrderBy(x => x.Code, StringComparer.Ordinal).ToList();
		bool truncated = truncate && ordered.Count > 5000;
		var rows = truncated ? ordered.Take(5000).ToList() : ordered;

		decimal totalOpeningDebits = 0;
		decimal totalOpeningCredits = 0;
		decimal totalMovementDebits = 0;
		decimal totalMovementCredits = 0;
		decimal totalClosingDebits = 0;
		decimal totalClosingCredits = 0;
		// The totals run over all lines, not the capped rows, so truncation never changes them.
		foreach (var line in lines)
		{
			totalMovementDebits += line.MovementDebit;
			totalMovementCredits += line.MovementCredit;
			totalOpeningDebits += line.OpeningDebit;
			totalOpeningCredits += line.OpeningCredit;
			totalClosingDebits += line.ClosingDebit;
			totalClosingCredits += line.ClosingCredit;
		}

		// A difference is taken only when the net is exactly zero. For example, if the net is 0
		// but the line debits total 100.00 and the line credits 99.99, the difference is 0.01.
		decimal roundingOpeningDebit = netOpening == decimal.Zero ? totalOpeningDebits - totalOpeningCredits : decimal.Zero;
		decimal roundingMovementDebit = netMovement == decimal.Zero ? totalMovementDebits - totalMovementCredits : decimal.Zero;
		decimal roundingClosingDebit = netClosing == decimal.Zero ? totalClosingDebits - totalClosingCredits : decimal.Zero;

		if (roundingOpeningDebit != decimal.Zero || roundingMovementDebit != decimal.Zero || roundingClosingDebit != decimal.Zero)
		{
			var rounding = new TrialBalanceLineDto
			{
				AccountId = Guid.Empty,
				Code = string.Empty,
				ArabicName = _localizer["TrialBalanceRoundingDifference"],
				EnglishName = _localizer["TrialBalanceRoundingDifference"],
				AccountType = AccountTypeEnum.Asset,
				Level = input.Level ?? 6,
				IsHeading = false
			};

			// A positive difference means debits exceed credits, so it goes on the credit side;
			// 0.01 is added to total credits, and both totals become 100.00.
			if (roundingOpeningDebit > decimal.Zero)
			{
				rounding.OpeningCredit = roundingOpeningDebit;
				totalOpeningCredits += roundingOpeningDebit;
			}
			else if (roundingOpeningDebit < decimal.Zero)
			{
				rounding.OpeningDebit = -roundingOpeningDebit;
				totalOpeningDebits += -roundingOpeningDebit;
			}

			if (roundingMovementDebit > decimal.Zero)
			{
				rounding.MovementCredit = roundingMovementDebit;
				totalMovementCredits += roundingMovementDebit;
			}
			else if (roundingMovementDebit < decimal.Zero)
			{
				rounding.MovementDebit = -roundingMovementDebit;
				totalMovementDebits += -roundingMovementDebit;
			}

			if (roundingClosingDebit > decimal.Zero)
			{
				rounding.ClosingCredit = roundingClosingDebit;
				totalClosingCredits += roundingClosingDebit;
			}
			else if (roundingClosingDebit < decimal.Zero)
			{
				rounding.ClosingDebit = -roundingClosingDebit;
				totalClosingDebits += -roundingClosingDebit;
			}

			// The rounding row's net and its balance columns follow its closing amounts.
			rounding.Net = rounding.ClosingDebit - rounding.ClosingCredit;
			rounding.DebitBalance = rounding.ClosingDebit;
			rounding.CreditBalance = rounding.ClosingCredit;
			// The row is appended after sorting, so it comes last. When the rows are truncated it
			// is left out, but the totals still include it.
			if (!truncated) rows.Add(rounding);
		}

		// TotalDebits and TotalCredits repeat the closing totals.
		return Result.Ok(new TrialBalanceDto
		{
			AsOf = input.AsOf,
			DateFrom = input.DateFrom,
			DateTo = input.DateTo,
			Lines = rows,
			Truncated = truncated,
			TotalOpeningDebits = totalOpeningDebits,
			TotalOpeningCredits = totalOpeningCredits,
			TotalMovementDebits = totalMovementDebits,
			TotalMovementCredits = totalMovementCredits,
			TotalClosingDebits = totalClosingDebits,
			TotalClosingCredits = totalClosingCredits,
			TotalDebits = totalClosingDebits,
			TotalCredits = totalClosingCredits
		}).ToResultDto();
	}
}
