/*
 * Builds general-ledger reports from accounts and journal lines. The trial-balance export takes
 * the lines produced by GetTrialBalanceCoreAsync and writes them to a streamed in-memory workbook.
 * The static helpers turn per-account debit and credit sums into tree levels and rounded
 * debit/credit columns. The balance sheet sums journal lines per root account up to the as-of
 * date, puts asset, liability and equity roots on the sheet, folds revenue and expense roots into
 * one net-income equity line, and checks that both sides agree. The chart-of-accounts export
 * flattens the account tree into a temporary file and returns a stream over it, and
 * AgePayerOpenItems matches credits to debits oldest first and buckets what remains open by age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;
using Volo.Abp;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
	[Authorize("GeneralLedger.Reports.TrialBalance")]
	public async Task<IRemoteStreamContent> ExportTrialBalanceAsync(GetTrialBalanceInput input)
	{
		// Fetches the trial balance before any workbook is built, so a failed lookup throws before
		// the file is started.
		ResultDto<TrialBalanceDto> resultDto = await GetTrialBalanceCoreAsync(input, false);
		if (!resultDto.IsSuccess || resultDto.Value == null)
		{
			// Shows the first error's message to the user, or the localized "Error" text when
			// there are no errors or the first one has no message.
			throw new UserFriendlyException(resultDto.Errors?.FirstOrDefault()?.Message ?? _localizer["Error"]);
		}
		MemoryStream output;
		using (MemoryStream file = new MemoryStream())
		{
			using SXSSFWorkbook workbook = new SXSSFWorkbook(new XSSFWorkbook(), 500);
			ISheet sheet = workbook.CreateSheet("Trial Balance");
			IFont headerFont = workbook.CreateFont();
			headerFont.IsBold = true;
			ICellStyle headerStyle = workbook.CreateCellStyle();
			headerStyle.SetFont(headerFont);
			IFont headingFont = workbook.CreateFont();
			headingFont.IsBold = true;
			ICellStyle headingStyle = workbook.CreateCellStyle();
			headingStyle.SetFont(headingFont);
			ICellStyle amountStyle = workbook.CreateCellStyle();
			// Shows amounts with thousands separators and two decimals, which matches the
			// two-place rounding in FillAmounts.
			amountStyle.DataFormat = workbook.CreateDataFormat().GetFormat("#,##0.00");
			ICellStyle headingAmountStyle = workbook.CreateCellStyle();
			headingAmountStyle.SetFont(headingFont);
			// Heading amounts use the same number format as ordinary amounts but are bold.
			headingAmountStyle.DataFormat = amountStyle.DataFormat;
			string[] headers = new string[]
			{
				_localizer["TrialBalanceCode"].Value ?? string.Empty,
				_localizer["TrialBalanceArabicName"].Value ?? string.Empty,
				_localizer["TrialBalanceEnglishName"].Value ?? string.Empty,
				_localizer["TrialBalanceAccountType"].Value ?? string.Empty,
				_localizer["TrialBalanceLevelColumn"].Value ?? string.Empty,
				_localizer["TrialBalanceOpeningDebit"].Value ?? string.Empty,
				_localizer["TrialBalanceOpeningCredit"].Value ?? string.Empty,
				_localizer["TrialBalanceMovementDebit"].Value ?? string.Empty,
				_localizer["TrialBalanceMovementCredit"].Value ?? string.Empty,
				_localizer["TrialBalanceClosingDebit"].Value ?? string.Empty,
				_localizer["TrialBalanceClosingCredit"].Value ?? string.Empty
			};
			IRow headerRow = sheet.CreateRow(0);
			for (int h = 0; h < headers.Length; h++)
			{
				ICell headerCell = headerRow.CreateCell(h);
				headerCell.SetCellValue(headers[h]);
				headerCell.CellStyle = headerStyle;
			}
			List<TrialBalanceLineDto> lines = resultDto.Value.Lines;
			for (int r = 0; r < lines.Count; r++)
			{
				TrialBalanceLineDto line = lines[r];
				// Row 0 holds the headers, so line r goes on sheet row r + 1.
				IRow row = sheet.CreateRow(r + 1);
				ICell code = row.CreateCell(0);
				ICell arabic = row.CreateCell(1);
				ICell english = row.CreateCell(2);
				ICell type = row.CreateCell(3);
				ICell level = row.CreateCell(4);
				ICell openingDebit = row.CreateCell(5);
				ICell openingCredit = row.CreateCell(6);
				ICell movementDebit = row.CreateCell(7);
				ICell movementCredit = row.CreateCell(8);
				ICell closingDebit = row.CreateCell(9);
				ICell closingCredit = row.CreateCell(10);
				code.SetCellValue(line.Code ?? string.Empty);
				arabic.SetCellValue(line.ArabicName ?? string.Empty);
				english.SetCellValue(line.EnglishName ?? string.Empty);
				// Looks up the account type label by its numeric enum value. For example, a type
				// whose value is 2 uses the key "AccountType:2".
				type.SetCellValue(_localizer["AccountType:" + (int)line.AccountType].Value);
				level.SetCellValue((double)line.Level);
				openingDebit.SetCellValue((double)line.OpeningDebit);
				openingCredit.SetCellValue((double)line.OpeningCredit);
				movementDebit.SetCellValue((double)line.MovementDebit);
				movementCredit.SetCellValue((double)line.MovementCredit);
				closingDebit.SetCellValue((double)line.ClosingDebit);
				closingCredit.SetCellValue((double)line.ClosingCredit);
				// Heading lines get bold amount cells. The continue below leaves the text cells of
				// ordinary lines unstyled, and only headings get bold text in the first five
				// columns.
				ICellStyle amountCellStyle = line.IsHeading ? headingAmountStyle : amountStyle;
				openingDebit.CellStyle = amountCellStyle;
				openingCredit.CellStyle = amountCellStyle;
				movementDebit.CellStyle = amountCellStyle;
				movementCredit.CellStyle = amountCellStyle;
				closingDebit.CellStyle = amountCellStyle;
				closingCredit.CellStyle = amountCellStyle;
				if (!line.IsHeading)
				{
					continue;
				}
				ICell[] textCells = new ICell[] { code, arabic, english, type, level };
				foreach (ICell cell in textCells)
				{
					cell.CellStyle = headingStyle;
				}
			}
			int[] columnWidths = new int[]
			{
				16, 34, 34, 14, 8, 18, 18, 18, 18, 18, 18
			};
			for (int c = 0; c < columnWidths.Length; c++)
			{
				// Column widths are in 1/256ths of a character, so 34 * 256 makes a column about
				// 34 characters wide.
				sheet.SetColumnWidth(c, columnWidths[c] * 256);
			}
			// Writing closes the stream because leaveOpen is false. MemoryStream.ToArray still
			// works on a closed stream, so the bytes are copied into a fresh, open stream that is
			// returned to the caller.
			workbook.Write(file, leaveOpen: false);
			output = new MemoryStream(file.ToArray());
		}
		output.Position = 0L;
		return new RemoteStreamContent(output, "TrialBalance_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".xlsx");
	}

	/// <summary>
	/// Converts cumulative sums into trial-balance amounts. Here total covers everything up to the
	/// end of the period and opening covers everything before it, so movement is the difference. In
	/// gross mode each net is split into a non-negative debit side and credit side. Otherwise the
	/// signed nets travel in the OpeningDebit and ClosingDebit slots, and FillAmounts reads
	/// OpeningDebit back as a net. Example: opening 300 Dr / 500 Cr and total 900 Dr / 600 Cr give
	/// movement 600 Dr / 100 Cr and opening net -200, so gross mode gives opening 0 Dr / 200 Cr and
	/// closing 300 Dr / 0 Cr.
	/// </summary>
	private static AccountAmounts BuildAccountAmounts(AccountSum total, AccountSum opening, bool showGross)
	{
		decimal movementDebit = total.Debit - opening.Debit;
		decimal movementCredit = total.Credit - opening.Credit;
		decimal openingNet = opening.Debit - opening.Credit;
		decimal closingNet = total.Debit - total.Credit;
		if (showGross)
		{
			return new AccountAmounts(Math.Max(openingNet, 0m), Math.Max(-openingNet, 0m), movementDebit, movementCredit, Math.Max(closingNet, 0m), Math.Max(-closingNet, 0m));
		}
		return new AccountAmounts(openingNet, 0m, movementDebit, movementCredit, closingNet, 0m);
	}

	/// <summary>
	/// Gives each account its depth: a root is 1, a child of a root is 2, and so on. The parent
	/// walk stops at a missing parent or a revisited account. In a cycle X -&gt; Y -&gt; X, account
	/// X gets level 2 and the loop ends.
	/// </summary>
	private static Dictionary<Guid, int> BuildLevelCache(Dictionary<Guid, TrialBalanceAccount> accountsById)
	{
		Dictionary<Guid, int> levels = new Dictionary<Guid, int>();
		foreach (TrialBalanceAccount account in accountsById.Values)
		{
			if (levels.ContainsKey(account.Id))
			{
				continue;
			}
			int level = 1;
			TrialBalanceAccount current = account;
			HashSet<Guid> visited = new HashSet<Guid> { account.Id };
			while (current.ParentId.HasValue && accountsById.TryGetValue(current.ParentId.Value, out TrialBalanceAccount parent) && visited.Add(parent.Id))
			{
				level++;
				current = parent;
			}
			levels[account.Id] = level;
		}
		return levels;
	}

	private static TrialBalanceLineDto BuildTrialBalanceLine(TrialBalanceAccount account, int level, AccountAmounts amount, bool isHeading, bool showGross)
	{
		TrialBalanceLineDto line = new TrialBalanceLineDto
		{
			AccountId = account.Id,
			Code = account.Code,
			ArabicName = account.ArabicName,
			EnglishName = account.EnglishName,
			AccountType = account.AccountType,
			Level = level,
			IsHeading = isHeading
		};
		// Rounding and debit/credit splitting happen in FillAmounts, so every line built here
		// follows the same rules.
		FillAmounts(line, amount, showGross);
		return line;
	}

	/// <summary>
	/// Fills a line's six amount columns plus Net, DebitBalance and CreditBalance, all from rounded
	/// values. Both modes make closing debit minus closing credit equal rounded opening net plus
	/// rounded movement, so a line adds up across its columns even after rounding.
	/// </summary>
	private static void FillAmounts(TrialBalanceLineDto line, AccountAmounts amount, bool showGross)
	{
		decimal movementDebit = Round(amount.MovementDebit);
		decimal movementCredit = Round(amount.MovementCredit);
		decimal openingDebit;
		decimal openingCredit;
		decimal closingDebit;
		decimal closingCredit;
		if (showGross)
		{
			openingDebit = Round(amount.OpeningDebit);
			openingCredit = Round(amount.OpeningCredit);
			// This is the closing net implied by the rounded figures, which can differ from the
			// separately rounded closing amounts by a cent.
			decimal expectedNet = openingDebit - openingCredit + movementDebit - movementCredit;
			closingDebit = Round(amount.ClosingDebit);
			closingCredit = Round(amount.ClosingCredit);
			decimal difference = expectedNet - (closingDebit - closingCredit);
			// The rounding difference goes onto whichever closing side is non-zero. Example:
			// opening 1.005 Dr rounds to 1.01 and movement 1.005 Dr rounds to 1.01, so the
			// expected net is 2.02. Closing 2.010 rounds to 2.01, so the difference of 0.01 raises
			// closingDebit to 2.02.
			if (difference != 0m)
			{
				if (closingDebit != 0m)
				{
					closingDebit += difference;
				}
				else if (closingCredit != 0m)
				{
					closingCredit -= difference;
				}
				else
				{
					// When both closing sides round to zero but the expected net does not, the
					// expected net is split into its debit side and credit side.
					closingDebit = Math.Max(expectedNet, 0m);
					closingCredit = Math.Max(-expectedNet, 0m);
				}
			}
		}
		else
		{
			// In net mode the OpeningDebit slot holds the signed opening net. Closing is rebuilt
			// from it and the movement, then split into sides. Example: an opening net of -50 with
			// a movement of 20 Dr gives opening 0/50 and closing 0/30.
			decimal openingNet = Round(amount.OpeningDebit);
			decimal closingNet = openingNet + movementDebit - movementCredit;
			openingDebit = Math.Max(openingNet, 0m);
			openingCredit = Math.Max(-openingNet, 0m);
			closingDebit = Math.Max(closingNet, 0m);
			closingCredit = Math.Max(-closingNet, 0m);
		}
		line.OpeningDebit = openingDebit;
		line.OpeningCredit = openingCredit;
		line.MovementDebit = movementDebit;
		line.MovementCredit = movementCredit;
		line.ClosingDebit = closingDebit;
		line.ClosingCredit = closingCredit;
		// Net and the balance fields are derived from the final closing sides, so they always
		// agree with the closing columns.
		line.Net = closingDebit - closingCredit;
		line.DebitBalance = closingDebit;
		line.CreditBalance = closingCredit;
	}

	private static decimal Round(decimal value)
	{
		// Rounds to two places, with midpoints rounding away from zero: 2.345 becomes 2.35 and
		// -2.345 becomes -2.35.
		return Math.Round(value, 2, MidpointRounding.AwayFromZero);
	}

	[Authorize("GeneralLedger.Reports.BalanceSheet")]
	public async Task<ResultDto<BalanceSheetDto>> GetBalanceSheetAsync(GetBalanceSheetInput input)
	{
		// The journal manager's filter is limited to entries up to the last tick of the input.AsOf
		// day, and AsNoTracking is used because the rows are only summed.
		IQueryable<JournalEntity> journalQuery = ((await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
		{
			RequestDateTo = input.AsOf?.Date.AddDays(1).AddTicks(-1)
		})).Value).AsNoTracking();
		IQueryable<AccountEntity> accountQueryable = await _accountRepository.GetQueryableAsync();
		// Only top-level accounts (those with no parent) become balance-sheet lines. Their
		// descendants are reached through RootId.
		List<AccountEntity> roots = await accountQueryable.Where(a => a.ParentId == null).ToListAsync();
		BalanceSheetDto sheet = new BalanceSheetDto
		{
			AsOf = input.AsOf
		};
		decimal revenueCreditNet = 0m;
		decimal expenseDebitNet = 0m;
		foreach (AccountEntity root in roots)
		{
			// This subquery is built into the SQL of the sums below rather than run on its own, so
			// each root costs two sum queries.
			IQueryable<Guid> subtreeIds = accountQueryable.Where(a => a.RootId == root.Id).Select(a => a.Id);
			IQueryable<JournalEntity> subtreeJournals = journalQuery.Where(j => subtreeIds.Contains(j.AccountId));
			// Casting to decimal? makes an empty subtree sum to null, which GetValueOrDefault
			// turns into 0, instead of the query failing on an empty set.
			decimal debit = (await subtreeJournals.SumAsync(j => (decimal?)j.Debit)).GetValueOrDefault();
			decimal credit = (await subtreeJournals.SumAsync(j => (decimal?)j.Credit)).GetValueOrDefault();
			decimal net = debit - credit;
			// Assets keep debit minus credit. Liabilities and equity are negated so that credit
			// balances show as positive. Revenue and expense roots produce no lines, and root
			// types with no case here are left out entirely.
			switch (root.AccountType)
			{
			case AccountTypeEnum.Asset:
				sheet.Assets.Add(BuildBalanceSheetLine(root, net));
				break;
			case AccountTypeEnum.Liability:
				sheet.Liabilities.Add(BuildBalanceSheetLine(root, -net));
				break;
			case AccountTypeEnum.Equity:
				sheet.Equity.Add(BuildBalanceSheetLine(root, -net));
				break;
			case AccountTypeEnum.Revenue:
				revenueCreditNet += -net;
				break;
			case AccountTypeEnum.Expense:
				expenseDebitNet += net;
				break;
			}
		}
		// Net income is revenue's credit net minus expense's debit net. For example, revenue 1,000
		// Cr and expenses 700 Dr give 300.
		sheet.NetIncome = Math.Round(revenueCreditNet - expenseDebitNet, 5);
		// Adds cumulative net income as a synthetic equity line with an empty account id, so
		// TotalEquity includes it and the sheet can balance without closing entries.
		sheet.Equity.Add(new BalanceSheetLineDto
		{
			AccountId = Guid.Empty,
			Code = "ZZ-NETINCOME",
			EnglishName = "Net income (inception to date)",
			AccountType = AccountTypeEnum.Equity,
			Amount = sheet.NetIncome
		});
		// The lists are sorted by code before totals are taken, so the net-income line is placed
		// among the equity lines by its code.
		sheet.Assets = sheet.Assets.OrderBy(x => x.Code).ToList();
		sheet.Liabilities = sheet.Liabilities.OrderBy(x => x.Code).ToList();
		sheet.Equity = sheet.Equity.OrderBy(x => x.Code).ToList();
		sheet.TotalAssets = Math.Round(sheet.Assets.Sum(x => x.Amount), 5);
		sheet.TotalLiabilities = Math.Round(sheet.Liabilities.Sum(x => x.Amount), 5);
		sheet.TotalEquity = Math.Round(sheet.Equity.Sum(x => x.Amount), 5);
		sheet.TotalNonCurrentAssets = Math.Round(sheet.Assets.Where(x => x.IsNonCurrent).Sum(x => x.Amount), 5);
		sheet.TotalCurrentAssets = Math.Round(sheet.Assets.Where(x => !x.IsNonCurrent).Sum(x => x.Amount), 5);
		sheet.TotalNonCurrentLiabilities = Math.Round(sheet.Liabilities.Where(x => x.IsNonCurrent).Sum(x => x.Amount), 5);
		sheet.TotalCurrentLiabilities = Math.Round(sheet.Liabilities.Where(x => !x.IsNonCurrent).Sum(x => x.Amount), 5);
		sheet.TotalLiabilitiesAndEquity = Math.Round(sheet.TotalLiabilities + sheet.TotalEquity, 5);
		// The sheet counts as balanced when the two sides differ by less than one cent after each
		// total is rounded to five places.
		sheet.IsBalanced = Math.Abs(sheet.TotalAssets - sheet.TotalLiabilitiesAndEquity) < 0.01m;
		return Result.Ok(sheet).ToResultDto();
	}

	private static BalanceSheetLineDto BuildBalanceSheetLine(AccountEntity account, decimal amount)
	{
		return new BalanceSheetLineDto
		{
			AccountId = account.Id,
			Code = account.Code,
			EnglishName = account.EnglishName,
			AccountType = account.AccountType,
			Amount = Math.Round(amount, 5),
			IsNonCurrent = IsNonCurrentRoot(account)
		};
	}

	/// <summary>
	/// Only asset and liability roots can be non-current, and only when their Identifier is in the
	/// matching set. Roots with a null Identifier, and roots of any other type, count as current.
	/// </summary>
	private static bool IsNonCurrentRoot(AccountEntity account)
	{
		return account.AccountType switch
		{
			AccountTypeEnum.Asset => account.Identifier != null && NonCurrentAssetIdentifiers.Contains(account.Identifier), 
			AccountTypeEnum.Liability => account.Identifier != null && NonCurrentLiabilityIdentifiers.Contains(account.Identifier), 
			_ => false, 
		};
	}

	[Authorize("GeneralLedger.Reports.AccountTree")]
	public async Task<ResultDto<AccountTreeDto>> GetAccountTreeAsync()
	{
		AccountTreeDto tree = await AccountTreeBuilder.BuildAsync(_accountRepository);
		return Result.Ok(tree).ToResultDto();
	}

	[Authorize("GeneralLedger.Reports.AccountTree")]
	public async Task<IRemoteStreamContent> ExportAccountTreeAsync()
	{
		ResultDto<AccountTreeDto> result = await GetAccountTreeAsync();
		if (!result.IsSuccess || result.Value == null)
		{
			throw new UserFriendlyException(result.Errors?.FirstOrDefault()?.Message ?? _localizer["Error"]);
		}
		// The tree is flattened into one list so that each node becomes one sheet row, in the
		// order AccountTreeBuilder.Flatten produces.
		List<AccountTreeNodeDto> flattened = new List<AccountTreeNodeDto>();
		foreach (AccountTreeNodeDto root in result.Value.Roots)
		{
			AccountTreeBuilder.Flatten(root, flattened);
		}
		// The workbook is written to a uniquely named temporary file rather than held in memory.
		// That file is reopened below for the response.
		string fileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".xlsx";
		using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
		{
			using XSSFWorkbook workbook = new XSSFWorkbook();
			ISheet sheet = workbook.CreateSheet("Chart of Accounts");
			IFont headerFont = workbook.CreateFont();
			headerFont.IsBold = true;
			ICellStyle headerStyle = workbook.CreateCellStyle();
			headerStyle.SetFont(headerFont);
			IFont rootFont = workbook.CreateFont();
			rootFont.IsBold = true;
			Dictionary<int, ICellStyle> indentStyles = new Dictionary<int, ICellStyle>();
			string[] headers = new string[]
			{
				_localizer["AccountTreeLevel"].Value ?? string.Empty,
				_localizer["AccountTreeCode"].Value ?? string.Empty,
				_localizer["AccountTreeAccount"].Value ?? string.Empty,
				_localizer["AccountTreeArabicName"].Value ?? string.Empty,
				_localizer["AccountTreeAccountType"].Value ?? string.Empty,
				_localizer["AccountTreeNature"].Value ?? string.Empty,
				_localizer["AccountTreeParentCode"].Value ?? string.Empty,
				_localizer["AccountTreeBalance"].Value ?? string.Empty,
				_localizer["AccountTreeSubAccounts"].Value ?? string.Empty,
				_localizer["AccountTreeSubAccountsBalance"].Value ?? string.Empty
			};
			IRow headerRow = sheet.CreateRow(0);
			for (int h = 0; h < headers.Length; h++)
			{
				ICell headerCell = headerRow.CreateCell(h);
				headerCell.SetCellValue(headers[h]);
				headerCell.CellStyle = headerStyle;
			}
			for (int i = 0; i < flattened.Count; i++)
			{
				AccountTreeNodeDto node = flattened[i];
				IRow row = sheet.CreateRow(i + 1);
				row.CreateCell(0).SetCellValue((double)node.Level);
				row.CreateCell(1).SetCellValue(node.Code ?? string.Empty);
				ICell nameCell = row.CreateCell(2);
				nameCell.SetCellValue(node.EnglishName ?? string.Empty);
				nameCell.CellStyle = GetNameStyle(node.Level);
				row.CreateCell(3).SetCellValue(node.ArabicName ?? string.Empty);
				// Type and nature are written with the enum names rather than localized labels.
				row.CreateCell(4).SetCellValue(node.AccountType.ToString());
				row.CreateCell(5).SetCellValue(node.DefaultType.ToString());
				row.CreateCell(6).SetCellValue(node.ParentCode ?? string.Empty);
				row.CreateCell(7).SetCellValue((double)node.Balance);
				// The sub-account count and balance columns are filled only for nodes that have
				// hidden sub-accounts. Other rows leave those cells empty.
				if (node.HiddenSubAccountCount > 0)
				{
					row.CreateCell(8).SetCellValue((double)node.HiddenSubAccountCount);
					row.CreateCell(9).SetCellValue((double)node.HiddenSubAccountsBalance);
				}
			}
			int[] columnWidths = new int[] { 8, 22, 46, 34, 14, 12, 22, 18, 16, 22 };
			for (int c = 0; c < columnWidths.Length; c++)
			{
				sheet.SetColumnWidth(c, columnWidths[c] * 256);
			}
			workbook.Write(fileStream, leaveOpen: false);
			// Caches one style per level, so rows at the same level share a style instead of each
			// creating a new one. Level 0 is bold. Deeper levels indent two steps per level,
			// capped at 15: level 3 indents 6, and level 8 and beyond indent 15.
			ICellStyle GetNameStyle(int level)
			{
				if (!indentStyles.TryGetValue(level, out var value))
				{
					value = indentStyles[level] = workbook.CreateCellStyle();
					if (level == 0)
					{
						value.SetFont(rootFont);
					}
					else
					{
						value.Indention = (short)Math.Min(level * 2, 15);
					}
				}
				return value;
			}
		}
		// The file is reopened for reading after the write stream is disposed. The returned
		// content owns this stream, and closing it deletes the file.
		FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
		return new RemoteStreamContent(stream, "ChartOfAccounts_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".xlsx");
	}

	/// <summary>
	/// Ages a payer's open balance first in, first out: each credit settles the oldest open debits,
	/// and whatever remains is bucketed by its debit's date. Example: a debit of 100 on day 1, a
	/// debit of 50 on day 40 and a credit of 120 on day 50 leave 30 open from day 40, which lands
	/// in Days31To60 when asOf is day 100.
	/// </summary>
	private static (decimal Current, decimal Days31To60, decimal Days61To90, decimal Over90) AgePayerOpenItems(IEnumerable<(DateTime Date, decimal Debit, decimal Credit)> rows, DateTime asOf)
	{
		// On the same date, rows without a credit are sorted ahead of rows with one, so a same-day
		// credit can settle that day's debit.
		List<(DateTime Date, decimal Debit, decimal Credit)> chronological = rows.OrderBy(r => r.Date).ThenBy(r => r.Credit > 0m ? 1 : 0).ToList();
		LinkedList<(DateTime Date, decimal Amount)> open = new LinkedList<(DateTime, decimal)>();
		decimal unallocated = 0m;
		foreach (var entry in chronological)
		{
			if (entry.Debit > 0m)
			{
				// A row's debit is queued before its own credit is applied, so a row with both can
				// settle against itself.
				open.AddLast((entry.Date, entry.Debit));
			}
			decimal creditRemaining = entry.Credit;
			while (creditRemaining > 0m && open.First != null)
			{
				var node = open.First.Value;
				if (node.Amount > creditRemaining)
				{
					// A partly consumed debit keeps its original date, so its remainder ages from
					// when it was first booked.
					open.First.Value = (node.Date, node.Amount - creditRemaining);
					creditRemaining = 0m;
					break;
				}
				creditRemaining -= node.Amount;
				open.RemoveFirst();
			}
			if (creditRemaining > 0m)
			{
				// Any credit left over once all open debits are settled is tracked separately and
				// taken off the current bucket at the end.
				unallocated += creditRemaining;
			}
		}
		decimal current = 0m;
		decimal days31To60 = 0m;
		decimal days61To90 = 0m;
		decimal over90 = 0m;
		foreach (var (date, amount) in open)
		{
			// Age is counted in whole days between calendar dates. Dates after asOf give negative
			// ages and fall in current.
			int ageDays = (asOf.Date - date.Date).Days;
			// Buckets: 0 to 30 days is current, 31 to 60 is Days31To60, 61 to 90 is Days61To90, and
			// over 90 is Over90.
			if (ageDays <= 30)
			{
				current += amount;
			}
			else if (ageDays <= 60)
			{
				days31To60 += amount;
			}
			else if (ageDays <= 90)
			{
				days61To90 += amount;
			}
			else
			{
				over90 += amount;
			}
		}
		// Subtracting the unmatched credit can make current negative. With no open debits, a
		// surplus credit of 40 returns current as -40.
		current -= unallocated;
		return (Current: current, Days31To60: days31To60, Days61To90: days61To90, Over90: over90);
	}
}
