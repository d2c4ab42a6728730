/*
 * Posts or reverses a balanced two-leg VAT journal. It first rejects non-positive amounts and
 * blank references. It then resolves, through AccountManager, the receivable root for the party
 * and the output-VAT payable root. It builds one journal line for each and passes both to
 * JournalAppService.CreateAsync in a single call. A posting debits the receivable and credits
 * output VAT, and a reversal swaps the two sides.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Vat;

/// <summary>
/// Posts (and reverses) the two-leg VAT journal entry for one VAT-posting event.
/// Resolves the AR / Output-VAT roots via AccountManager, then routes
/// through JournalAppService.
/// </summary>
public class VatPostingAppService : GeneralLedgerAppService, IVatPostingAppService
{
    private readonly AccountManager _accountManager;
    private readonly IStringLocalizer<Localization.GeneralLedgerResource> _localizer;

    public VatPostingAppService(
        AccountManager accountManager,
        IStringLocalizer<Localization.GeneralLedgerResource> localizer)
    {
        _accountManager = accountManager;
        _localizer = localizer;
    }

    public Task<ResultDto> PostOutputVatAsync(PostOutputVatInput input) =>
        PostVatPairAsync(input, isReversal: false);

    public Task<ResultDto> ReverseOutputVatAsync(PostOutputVatInput input) =>
        PostVatPairAsync(input, isReversal: true);

    private async Task<ResultDto> PostVatPairAsync(PostOutputVatInput input, bool isReversal)
    {
        if (input.VatAmount <= 0)
            return Result.Fail(_localizer["VatAmountMustBePositive"]).ToResultDto();

        if (string.IsNullOrWhiteSpace(input.ReferenceId))
            return Result.Fail(_localizer["VatReferenceRequired"]).ToResultDto();

        // Any party value other than Insurer posts against the PatientAccount root.
        string arIdentifier = input.Party == VatReceivableParty.Insurer
            ? "InsurerReceivable"
            : "PatientAccount";

        var arRoot = await _accountManager.GetParentAccountByIdentifierAsync(arIdentifier);
        if (arRoot.IsFailed)
            return Result.Fail(_localizer["VatReceivableRootNotFound", arIdentifier]).ToResultDto();

        var vatOutputRoot = await _accountManager.GetParentAccountByIdentifierAsync("VatOutputPayable");
        if (vatOutputRoot.IsFailed)
            return Result.Fail(_localizer["VatOutputPayableRootNotFound"]).ToResultDto();

        // Marks the tax-point date as UTC without converting it: the clock value stays the same
        // and only its Kind changes.
        var requestDate = DateTime.SpecifyKind(input.TaxPointDate, DateTimeKind.Utc);
        // Caller notes win. Blank notes fall back to a localized text, chosen by whether this is a
        // posting or a reversal.
        var notes = string.IsNullOrWhiteSpace(input.Notes)
            ? (isReversal ? _localizer["VatReversalJournalNotes"].Value : _localizer["VatJournalNotes"].Value)
            : input.Notes;

        // Each leg sets exactly one side. Example: with VatAmount 15, a posting gives AR debit 15
        // and credit null, and a reversal gives AR credit 15 and debit null.
        var arDebit = isReversal ? (decimal?)null : input.VatAmount;
        var arCredit = isReversal ? input.VatAmount : (decimal?)null;

        // The VAT leg mirrors the AR leg, so a posting of 15 credits output VAT by 15 and the two
        // legs always balance.
        var vatDebit = arCredit;
        var vatCredit = arDebit;

        var journals = new List<CreateJournalDto>
            {
                new()
                {
                    // Both legs share the date, notes, reference, types, branch and Approved
                    // status; only the account and the sides differ.
                    AccountId = arRoot.Value.Id,
                    RequestDate = requestDate,
                    Debit = arDebit,
                    Credit = arCredit,
                    Notes = notes,
                    ReferenceId = input.ReferenceId,
                    ExchangeRate = 0,
                    TransactionType = isReversal
                        ? TransactionTypeEnum.BillReversed
                        : TransactionTypeEnum.BillCreated,
                    EntryType = isReversal
                        ? EntryTypeEnum.BillReversed
                        : EntryTypeEnum.BillPosted,
                    Status = JournalStatusEnum.Approved,
                    BranchId = input.BranchId,
                    UseHeadOfficeBranch = true,
                },
                new()
                {
                    AccountId = vatOutputRoot.Value.Id,
                    RequestDate = requestDate,
                    Debit = vatDebit,
                    Credit = vatCredit,
                    Notes = notes,
                    ReferenceId = input.ReferenceId,
                    ExchangeRate = 0,
                    TransactionType = isReversal
                        ? TransactionTypeEnum.BillReversed
                        : TransactionTypeEnum.BillCreated,
                    EntryType = isReversal
                        ? EntryTypeEnum.BillReversed
                        : EntryTypeEnum.BillPosted,
                    Status = JournalStatusEnum.Approved,
                    BranchId = input.BranchId,
                    UseHeadOfficeBranch = true,
                }
            };

        // Resolved from the lazy provider at this point, so JournalAppService is only created once
        // every check above has passed.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        // Both legs go in one call, and any journal errors are returned to the caller unchanged.
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed)
            return Result.Fail(journalResult.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }
}
