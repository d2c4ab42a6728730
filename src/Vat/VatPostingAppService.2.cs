/*
 * Posts output VAT as two journal lines, one on a receivable root account and one on the VAT
 * output payable root, or reverses such a posting. Both public entry points pass through one
 * private routine, which checks the input, finds both root accounts by identifier, builds the pair
 * of entries and passes them to the journal service in a single call. Problems come back as
 * localized ResultDto failures and are not thrown, so callers must check the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;

namespace RenneVel.GeneralLedger.Vat;

public class VatPostingAppService : GeneralLedgerAppService, IVatPostingAppService, IApplicationService, IRemoteService
{
	private readonly RenneVel.GeneralLedger.Account.AccountManager _accountManager;

	private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

	public VatPostingAppService(AccountManager accountManager, IStringLocalizer<GeneralLedgerResource> localizer)
	{
		_accountManager = accountManager;
		_localizer = localizer;
	}

	public Task<ResultDto> PostOutputVatAsync(PostOutputVatInput input)
	{
		return PostVatPairAsync(input, isReversal: false);
	}

	public Task<ResultDto> ReverseOutputVatAsync(PostOutputVatInput input)
	{
		return PostVatPairAsync(input, isReversal: true);
	}

	private async Task<ResultDto> PostVatPairAsync(PostOutputVatInput input, bool isReversal)
	{
		// Zero and negative amounts are rejected before any account lookup, so a reversal is asked
		// for through the flag and never through a negative amount.
		if (input.VatAmount <= 0m)
		{
			return Result.Fail((string)_localizer["VatAmountMustBePositive"]).ToResultDto();
		}
		if (string.IsNullOrWhiteSpace(input.ReferenceId))
		{
			return Result.Fail((string)_localizer["VatReferenceRequired"]).ToResultDto();
		}
		// Every party other than Insurer, including values outside the named ones, posts to the
		// patient account root.
		string arIdentifier = ((input.Party != VatReceivableParty.Insurer) ? "PatientAccount" : "InsurerReceivable");
		Result<AccountEntity> arRoot = await _accountManager.GetParentAccountByIdentifierAsync(arIdentifier);
		if (arRoot.IsFailed)
		{
			return Result.Fail((string)_localizer["VatReceivableRootNotFound", arIdentifier]).ToResultDto();
		}
		Result<AccountEntity> vatOutputRoot = await _accountManager.GetParentAccountByIdentifierAsync("VatOutputPayable");
		if (vatOutputRoot.IsFailed)
		{
			return Result.Fail((string)_localizer["VatOutputPayableRootNotFound"]).ToResultDto();
		}
		// SpecifyKind only marks the date as UTC; the clock value stays as the caller sent it.
		DateTime requestDate = DateTime.SpecifyKind(input.TaxPointDate, DateTimeKind.Utc);
		string notes = (string.IsNullOrWhiteSpace(input.Notes) ? ((string)_localizer[isReversal ? "VatReversalJournalNotes" : "VatJournalNotes"]) : input.Notes);
		string referenceId = input.ReferenceId;
		TransactionTypeEnum transactionType = (isReversal ? TransactionTypeEnum.Credit : TransactionTypeEnum.Debit);
		EntryTypeEnum entryType = (isReversal ? EntryTypeEnum.Reversal : EntryTypeEnum.Vat);
		// Exactly one of these two values is set. For a VatAmount of 50, a posting debits 50 to
		// the receivable and credits 50 to VAT payable, and a reversal credits 50 and debits 50.
		decimal? arDebit = (isReversal ? null : new decimal?(input.VatAmount));
		decimal? arCredit = (isReversal ? new decimal?(input.VatAmount) : null);
		// The second entry swaps debit and credit, so the pair always balances.
		List<CreateJournalDto> journals = new List<CreateJournalDto>
		{
			new CreateJournalDto
			{
				AccountId = arRoot.Value.Id,
				RequestDate = requestDate,
				Debit = arDebit,
				Credit = arCredit,
				Notes = notes,
				ReferenceId = referenceId,
				ExchangeRate = 0m,
				TransactionType = transactionType,
				EntryType = entryType,
				Status = JournalStatusEnum.Posted
			},
			new CreateJournalDto
			{
				AccountId = vatOutputRoot.Value.Id,
				RequestDate = requestDate,
				Debit = arCredit,
				Credit = arDebit,
				Notes = notes,
				ReferenceId = referenceId,
				ExchangeRate = 0m,
				TransactionType = transactionType,
				EntryType = entryType,
				Status = JournalStatusEnum.Posted
			}
		};
		// The journal service is resolved on first use, and both entries are sent together in one
		// call.
		ResultDto<List<JournalDto>> journalResult = await LazyServiceProvider.LazyGetRequiredService<JournalAppService>().CreateAsync(journals);
		if (journalResult.IsFailed)
		{
			return Result.Fail(journalResult.Errors).ToResultDto();
		}
		return Result.Ok().ToResultDto();
	}
}
