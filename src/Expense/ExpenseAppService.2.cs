/*
 * Records business expenses in the general ledger and reads them back with display details.
 * Creating an expense posts a balanced pair of journals: the expense account is debited and either
 * a cash/bank account or the trade-payables root is credited. For credit settlement it also opens
 * a payable, then stores the expense header linked to the debit journal. Updating or deleting
 * never edits existing journals: it posts swapped-side reversals of the current pair, and an
 * update then posts a fresh pair. Each write runs in its own unit of work that is rolled back
 * whenever the internal step returns a failed result.
 */
using FluentResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Melteria.Shared.Application.Dtos;
using Melteria.Shared.Common;
using Melteria.Shared.Domain.Shared.Const.AD;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Args.Expense;
using RenneVel.GeneralLedger.Args.Payables;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Payables;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Expense;

public class ExpenseAppService : GeneralLedgerAppService, IExpenseAppService
{
    /// <summary>
    /// Expense headers, the categories that map to an expense account, and payables opened for
    /// credit expenses are each read and written through their own repository.
    /// </summary>
    private readonly IRepository<ExpenseEntity, Guid> ExpenseRepository;
    private readonly IRepository<ExpenseCategoryEntity, Guid> ExpenseCategoryRepository;
    private readonly IRepository<PayableEntity, Guid> PayableRepository;

    /// <summary>
    /// Account lookups used to resolve both legs and to fetch cash/bank names when enriching DTOs.
    /// </summary>
    private readonly AccountManager AccountManager;
    /// <summary>
    /// Journal reads by id and by filtered query; journals are created through JournalAppService,
    /// not this manager.
    /// </summary>
    private readonly IJournalManager JournalManager;

    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public ExpenseAppService(
        IRepository<ExpenseEntity, Guid> expenseRepository,
        IRepository<ExpenseCategoryEntity, Guid> expenseCategoryRepository,
        IRepository<PayableEntity, Guid> payableRepository,
        AccountManager accountManager,
        IJournalManager journalManager,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        ExpenseRepository = expenseRepository;
        ExpenseCategoryRepository = expenseCategoryRepository;
        PayableRepository = payableRepository;
        AccountManager = accountManager;
        JournalManager = journalManager;
        Localizer = localizer;
    }

    // ===================================================================
    // Read
    // ===================================================================

    [Authorize("GeneralLedger.Expenses")]
    public async Task<ResultDto<PagedResultDto<ExpenseDto>>> GetListAsync(ExpenseGetListDto input)
    {
        // Each filter applies only when its input is set, and the date bounds are inclusive on
        // both ends. Ties on ExpenseDate are ordered by CreationTime so paging stays stable.
        IQueryable<ExpenseEntity> queryable = (await ExpenseRepository.GetQueryableAsync())
            .WhereIf(input.FromDate != null, x => x.ExpenseDate >= input.FromDate)
            .WhereIf(input.ToDate != null, x => x.ExpenseDate <= input.ToDate)
            .WhereIf(input.CategoryId != null, x => x.CategoryId == input.CategoryId)
            .WhereIf(input.SettlementType != null, x => x.SettlementType == input.SettlementType)
            .WhereIf(input.SupplierId != null, x => x.SupplierId == input.SupplierId)
            .WhereIf(input.BranchId != null, x => x.BranchId == input.BranchId)
            .OrderByDescending(x => x.ExpenseDate)
            .ThenByDescending(x => x.CreationTime);

        // The count runs on the filtered query before Skip/Take, so TotalCount is the full match
        // count, not the page size.
        var totalCount = await AsyncExecuter.CountAsync(queryable);
        var items = await AsyncExecuter.ToListAsync(
            queryable.Skip(input.SkipCount).Take(input.MaxResultCount));

        // Only the current page is enriched, so lookups scale with MaxResultCount, not with the
        // total.
        var dtos = await EnrichExpensesAsync(items);

        return Result.Ok(new PagedResultDto<ExpenseDto>(totalCount, dtos))
            .ToResultDto();
    }

    [Authorize("GeneralLedger.Expenses")]
    public async Task<ResultDto<ExpenseDto>> GetAsync(Guid id)
    {
        var entity = await ExpenseRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity is null)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseNotFound"]).ToResultDto<ExpenseDto>();

        // Enrichment of a one-item list always yields one DTO, so First cannot throw here.
        var enriched = (await EnrichExpensesAsync(new List<ExpenseEntity> { entity })).First();
        return Result.Ok(enriched).ToResultDto<ExpenseDto>();
    }

    // ===================================================================
    // Create — Incur Expense
    //
    // Entry type depends on settlement mode:
    //   Cash     → EntryTypeEnum.Payment
    //   On Credit → EntryTypeEnum.TradePayable
    //
    // Both paths:
    //   1. Resolve accounts
    //   2. Post incur journal pair (Dr expense / Cr leg)
    //   3. Optionally open a payable record
    //   4. Insert Expense header
    // ===================================================================

    [Authorize("GeneralLedger.Expenses.Create")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<ExpenseDto>> CreateAsync(CreateExpenseDto input)
    {
        // The attribute turns off the automatic unit of work so this method can own one. Failures
        // come back as result values rather than exceptions, so without an explicit rollback,
        // journals already posted with autoSave would be committed even when a later step fails.
        using var uow = LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>().Begin();

        var result = await CreateInternalAsync(input);

        // A failed result rolls back every write made so far, such as posted journals or an opened
        // payable. Only a success result is committed.
        if (result.IsSuccess().Result is false)
        {
            await uow.RollbackAsync();
            return result;
        }

        await uow.CompleteAsync();
        return result;
    }

    private async Task<ResultDto<ExpenseDto>> CreateInternalAsync(CreateExpenseDto input)
    {
        // Zero and negative amounts are rejected before any lookup or write.
        if (input.Amount <= 0)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseAmountMustBePositive"]).ToResultDto<ExpenseDto>();

        // All account resolution happens before anything is written. A missing category or account
        // therefore fails with no journals posted.
        var expenseAccountResult = await ResolveExpenseAccountIdAsync(input.CategoryId);
        if (expenseAccountResult.IsFailed)
            return Result.Fail<ExpenseDto>(expenseAccountResult.Errors).ToResultDto<ExpenseDto>();

        var expenseAccountId = expenseAccountResult.Value;

        var creditLegResult = await ResolveCreditLegAsync(input.SettlementType, input.CashBankAccountId);
        if (creditLegResult.IsFailed)
            return Result.Fail<ExpenseDto>(creditLegResult.Errors).ToResultDto<ExpenseDto>();

        var creditLeg = creditLegResult.Value;

        // Debiting and crediting the same account would net to nothing. It would also stop
        // PickDebitJournalId from telling the debit row apart by account.
        if (expenseAccountId == creditLeg.AccountId)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseLegsMustDiffer"]).ToResultDto<ExpenseDto>();

        // The id is generated up front because the journal reference, the payable's OriginId and
        // the header all need it before the header is inserted.
        var expenseId = GuidGenerator.Create();
        // The input date is relabelled as UTC without converting its clock value.
        var requestDate = DateTime.SpecifyKind(input.ExpenseDate, DateTimeKind.Utc);
        // The reference has the form "EXPENSE_{id}". Update and delete use this reference to find
        // the pair again, through LoadOriginalPostedPairAsync.
        var referenceId = BuildExpenseReferenceId(expenseId);
        var notes = BuildExpenseNotes(input.Payee, input.Memo);

        // 1. Post incur journal pair using the resolved entry type
        //    Cash  → EntryTypeEnum.Payment
        //    Credit → EntryTypeEnum.TradePayable
        var journals = BuildIncurJournalPair(
            expenseAccountId, creditLeg.AccountId, input.Amount,
            requestDate, referenceId, notes, creditLeg.EntryType);

        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed)
            return Result.Fail<ExpenseDto>(journalResult.Errors).ToResultDto<ExpenseDto>();

        // The header links only to the debit journal; the credit row is found later through the
        // shared reference.
        var debitJournalId = PickDebitJournalId(journalResult.Value, expenseAccountId);
        if (debitJournalId == Guid.Empty)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseJournalLinkFailed"]).ToResultDto<ExpenseDto>();

        // 2. Open payable — only for Credit settlement
        Guid? payableId = null;
        // Cash settlement credits the cash/bank leaf directly and needs no payable, so PayableId
        // stays null.
        if (input.SettlementType == ExpenseSettlementTypeEnum.Credit)
        {
            payableId = await OpenPayableAsync(
                expenseId, input.Amount, requestDate, input.DueDate,
                input.CategoryId, input.SupplierId, input.SupplierName,
                input.Memo, input.BranchId, referenceId);
        }

        // 3. Insert Expense header
        var entity = ExpenseEntity.Create(new CreateExpenseArgs
        {
            Id = expenseId,
            Amount = input.Amount,
            ExpenseDate = requestDate,
            CategoryId = input.CategoryId,
            SettlementType = input.SettlementType,
            CashBankAccountId = creditLeg.CashBankAccountId,
            SupplierId = input.SupplierId,
            SupplierName = input.SupplierName,
            PayableId = payableId,
            DueDate = input.DueDate,
            Payee = input.Payee,
            Memo = input.Memo,
            BranchId = input.BranchId,
            JournalId = debitJournalId,
        });

        // autoSave flushes the insert inside the open unit of work, so it is still undone if the
        // outer method rolls back.
        await ExpenseRepository.InsertAsync(entity, autoSave: true);

        var enriched = (await EnrichExpensesAsync(new List<ExpenseEntity> { entity })).First();
        return Result.Ok(enriched).ToResultDto<ExpenseDto>();
    }

    // ===================================================================
    // Update
    // ===================================================================

    [Authorize("GeneralLedger.Expenses.Edit")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<ExpenseDto>> UpdateAsync(Guid id, UpdateExpenseDto input)
    {
        // The unit of work is managed the same way as in CreateAsync. Reversals, the new pair, the
        // payable swap and the header change are committed together or not at all.
        using var uow = LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>().Begin();

        var result = await UpdateInternalAsync(id, input);

        if (result.IsSuccess().Result is false)
        {
            await uow.RollbackAsync();
            return result;
        }

        await uow.CompleteAsync();
        return result;
    }

    private async Task<ResultDto<ExpenseDto>> UpdateInternalAsync(Guid id, UpdateExpenseDto input)
    {
        // Every check below runs before the first write, so a rejected update leaves the ledger
        // untouched.
        if (input.Amount <= 0)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseAmountMustBePositive"]).ToResultDto<ExpenseDto>();

        var entity = await ExpenseRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity is null)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseNotFound"]).ToResultDto<ExpenseDto>();

        // A lookup failure and a null value are treated the same, as a missing linked journal.
        var originalJournalResult = await JournalManager.GetAsync(entity.JournalId);
        var originalDebitJournal = originalJournalResult.IsFailed ? null : originalJournalResult.Value;
        if (originalDebitJournal is null)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseLinkedJournalNotFound"]).ToResultDto<ExpenseDto>();

        // An expense whose debit journal is already Reversed or Void cannot be reversed again.
        if (originalDebitJournal.Status == JournalStatusEnum.Reversed ||
            originalDebitJournal.Status == JournalStatusEnum.Void)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseAlreadyReversedOrVoided"]).ToResultDto<ExpenseDto>();

        PayableEntity? existingPayable = null;
        // A payable with any settled amount blocks the edit, because replacing it would discard
        // recorded settlements. A PayableId that no longer resolves is allowed through and simply
        // not deleted later.
        if (entity.PayableId.HasValue)
        {
            existingPayable = await PayableRepository.FirstOrDefaultAsync(x => x.Id == entity.PayableId.Value);
            if (existingPayable is not null && existingPayable.AmountSettled > 0)
                return Result.Fail<ExpenseDto>(Localizer["ExpensePayableAlreadySettled"]).ToResultDto<ExpenseDto>();
        }

        var expenseAccountResult = await ResolveExpenseAccountIdAsync(input.CategoryId);
        if (expenseAccountResult.IsFailed)
            return Result.Fail<ExpenseDto>(expenseAccountResult.Errors).ToResultDto<ExpenseDto>();

        var newExpenseAccountId = expenseAccountResult.Value;

        var creditLegResult = await ResolveCreditLegAsync(input.SettlementType, input.CashBankAccountId);
        if (creditLegResult.IsFailed)
            return Result.Fail<ExpenseDto>(creditLegResult.Errors).ToResultDto<ExpenseDto>();

        var creditLeg = creditLegResult.Value;

        if (newExpenseAccountId == creditLeg.AccountId)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseLegsMustDiffer"]).ToResultDto<ExpenseDto>();

        // The pair is located by the debit journal's reference, so the credit row is reversed too
        // even though the header stores only the debit id.
        var originalPairResult = await LoadOriginalPostedPairAsync(originalDebitJournal);
        if (originalPairResult.IsFailed)
            return Result.Fail<ExpenseDto>(originalPairResult.Errors).ToResultDto<ExpenseDto>();

        var originalPair = originalPairResult.Value;

        var journals = new List<CreateJournalDto>();
        // Reversals are dated now, while the replacement pair keeps the user-supplied expense
        // date.
        var reversalRequestDate = DateTime.UtcNow;
        // The reversal reference is prefixed "EXPENSE_REV_" and ends in a fresh Guid. Each
        // reversal batch is therefore distinct and is not the "EXPENSE_{id}" reference used for
        // incur pairs.
        var reversalReferenceId = BuildReversalReferenceId(entity.Id);
        var reversalNotes = BuildReversalNotes(entity.Id);

        // 1. Reversal journals (Dr/Cr swapped) — always Adjustment entry type.
        foreach (var original in originalPair)
        {
            // Sides are swapped per row. For example, an original debit of 100 on the expense
            // account becomes a credit of 100 there, and the original credit of 100 on the cash
            // leg becomes a debit of 100. OriginalJournalId ties each reversal to the row it
            // cancels.
            journals.Add(new CreateJournalDto
            {
                AccountId = original.AccountId,
                RequestDate = reversalRequestDate,
                Debit = original.Credit > 0 ? original.Credit : null,
                Credit = original.Debit > 0 ? original.Debit : null,
                ForeignCurrencyDebit = null,
                ForeignCurrencyCredit = null,
                Notes = reversalNotes,
                ReferenceId = reversalReferenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.System,
                EntryType = EntryTypeEnum.Adjustment,
                Status = JournalStatusEnum.Posted,
                OriginalJournalId = original.Id,
            });
        }

        // 2. New incur journal pair — entry type driven by new settlement mode
        var newRequestDate = DateTime.SpecifyKind(input.ExpenseDate, DateTimeKind.Utc);
        // The new pair reuses the same "EXPENSE_{id}" reference as the pair it replaces. That is
        // why the pair lookup keeps only the two newest Posted rows.
        var newReferenceId = BuildExpenseReferenceId(entity.Id);

        journals.AddRange(BuildIncurJournalPair(
            newExpenseAccountId, creditLeg.AccountId, input.Amount,
            newRequestDate, newReferenceId,
            BuildExpenseNotes(input.Payee, input.Memo), creditLeg.EntryType));

        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        // Reversals and the new pair are submitted in one batch, so they succeed or fail together.
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed)
            return Result.Fail<ExpenseDto>(journalResult.Errors).ToResultDto<ExpenseDto>();

        // The batch also contains reversal rows with positive debits, one of them possibly on the
        // new expense account. Requiring TransactionType Incur and the new reference picks the
        // debit of the new pair only.
        var newDebitJournalId = PickNewDebitJournalId(journalResult.Value, newExpenseAccountId, newReferenceId);
        if (newDebitJournalId == Guid.Empty)
            return Result.Fail<ExpenseDto>(Localizer["ExpenseJournalLinkFailed"]).ToResultDto<ExpenseDto>();

        // 3. Replace payable — delete old stub (if any) then open new one (if Credit)
        if (existingPayable is not null)
            await PayableRepository.DeleteAsync(existingPayable, autoSave: true);

        Guid? newPayableId = null;
        if (input.SettlementType == ExpenseSettlementTypeEnum.Credit)
        {
            // The new payable keeps the same expense id as OriginId but gets a new payable id,
            // which the header is updated to point to.
            newPayableId = await OpenPayableAsync(
                entity.Id, input.Amount, newRequestDate, input.DueDate,
                input.CategoryId, input.SupplierId, input.SupplierName,
                input.Memo, input.BranchId, newReferenceId);
        }

        // 4. Update Expense header
        entity.Update(new UpdateExpenseArgs
        {
            Amount = input.Amount,
            ExpenseDate = newRequestDate,
            CategoryId = input.CategoryId,
            SettlementType = input.SettlementType,
            CashBankAccountId = creditLeg.CashBankAccountId,
            SupplierId = input.SupplierId,
            SupplierName = input.SupplierName,
            PayableId = newPayableId,
            DueDate = input.DueDate,
            Payee = input.Payee,
            Memo = input.Memo,
            BranchId = input.BranchId,
            JournalId = newDebitJournalId,
        });

        await ExpenseRepository.UpdateAsync(entity, autoSave: true);

        var enriched = (await EnrichExpensesAsync(new List<ExpenseEntity> { entity })).First();
        return Result.Ok(enriched).ToResultDto<ExpenseDto>();
    }

    // ===================================================================
    // Delete — reversal approach (no DELETE on existing journals)
    // ===================================================================

    [Authorize("GeneralLedger.Expenses.Delete")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        // The unit of work is managed as in CreateAsync, so the reversals, payable removal and
        // header deletion commit or roll back together.
        using var uow = LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>().Begin();

        var result = await DeleteInternalAsync(id);

        if (result.IsSuccess().Result is false)
        {
            await uow.RollbackAsync();
            return result;
        }

        await uow.CompleteAsync();
        return result;
    }

    /// <summary>
    /// The same guards as in update apply: the linked journal must exist and be neither Reversed
    /// nor Void, and any payable must be unsettled.
    /// </summary>
    private async Task<ResultDto> DeleteInternalAsync(Guid id)
    {
        var entity = await ExpenseRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity is null)
            return Result.Fail(Localizer["ExpenseNotFound"]).ToResultDto();

        var originalJournalResult = await JournalManager.GetAsync(entity.JournalId);
        var originalDebitJournal = originalJournalResult.IsFailed ? null : originalJournalResult.Value;
        if (originalDebitJournal is null)
            return Result.Fail(Localizer["ExpenseLinkedJournalNotFound"]).ToResultDto();

        if (originalDebitJournal.Status == JournalStatusEnum.Reversed ||
            originalDebitJournal.Status == JournalStatusEnum.Void)
            return Result.Fail(Localizer["ExpenseAlreadyReversedOrVoided"]).ToResultDto();

        PayableEntity? existingPayable = null;
        if (entity.PayableId.HasValue)
        {
            existingPayable = await PayableRepository.FirstOrDefaultAsync(x => x.Id == entity.PayableId.Value);
            if (existingPayable is not null && existingPayable.AmountSettled > 0)
                return Result.Fail(Localizer["ExpensePayableAlreadySettled"]).ToResultDto();
        }

        var originalPairResult = await LoadOriginalPostedPairAsync(originalDebitJournal);
        if (originalPairResult.IsFailed)
            return Result.Fail(originalPairResult.Errors).ToResultDto();

        var originalPair = originalPairResult.Value;

        var journals = new List<CreateJournalDto>();
        var reversalRequestDate = DateTime.UtcNow;
        var reversalReferenceId = BuildReversalReferenceId(entity.Id);
        var reversalNotes = BuildReversalNotes(entity.Id);

        // Only reversals are posted, with sides swapped as in update. The original journals stay
        // in the ledger and are offset rather than removed.
        foreach (var original in originalPair)
        {
            journals.Add(new CreateJournalDto
            {
                AccountId = original.AccountId,
                RequestDate = reversalRequestDate,
                Debit = original.Credit > 0 ? original.Credit : null,
                Credit = original.Debit > 0 ? original.Debit : null,
                ForeignCurrencyDebit = null,
                ForeignCurrencyCredit = null,
                Notes = reversalNotes,
                ReferenceId = reversalReferenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.System,
                EntryType = EntryTypeEnum.Adjustment,
                Status = JournalStatusEnum.Posted,
                OriginalJournalId = original.Id,
            });
        }

        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed)
            return Result.Fail(journalResult.Errors).ToResultDto();

        // Rows are deleted only after the reversal batch succeeds, so a failed posting keeps the
        // expense and its payable in place.
        if (existingPayable is not null)
            await PayableRepository.DeleteAsync(existingPayable, autoSave: true);

        await ExpenseRepository.DeleteAsync(entity, autoSave: true);

        return Result.Ok().ToResultDto();
    }

    // ===================================================================
    // Private helpers — account resolution
    // ===================================================================

    private async Task<Result<Guid>> ResolveExpenseAccountIdAsync(Guid categoryId)
    {
        // The category decides the debit account: its own sub-account if one is configured,
        // otherwise the shared expense root.
        var category = await ExpenseCategoryRepository.FirstOrDefaultAsync(x => x.Id == categoryId);
        if (category is null)
            return Result.Fail<Guid>(Localizer["ExpenseCategoryNotFound"]);

        // A sub-account id equal to Guid.Empty counts as not configured and falls through to the
        // root account.
        if (category.ExpenseSubAccountId.HasValue && category.ExpenseSubAccountId.Value != Guid.Empty)
        {
            var subAccountResult = await AccountManager.GetAsync(category.ExpenseSubAccountId.Value);
            if (subAccountResult.IsFailed || subAccountResult.Value is null)
                return Result.Fail<Guid>(Localizer["ExpenseSubAccountNotFound"]);

            return Result.Ok(subAccountResult.Value.Id);
        }

        // The root is found by the identifier "ExpenseAccount". If no root is found, the whole
        // operation fails.
        var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("ExpenseAccount");
        if (rootResult.IsFailed || rootResult.Value is null)
            return Result.Fail<Guid>(Localizer["ExpenseAccountRootNotFound"]);

        return Result.Ok(rootResult.Value.Id);
    }

    /// <summary>
    /// Resolves the credit leg account and the appropriate entry type tag.
    ///
    /// Cash  → cash/bank account, EntryTypeEnum.Payment
    /// Credit → TradePayables root account, EntryTypeEnum.TradePayable
    ///
    /// The selected entry type is returned so the caller can pass it to
    /// BuildIncurJournalPair.
    /// </summary>
    private async Task<Result<(Guid AccountId, Guid? CashBankAccountId, EntryTypeEnum EntryType)>> ResolveCreditLegAsync(
        ExpenseSettlementTypeEnum settlementType, Guid? cashBankAccountId)
    {
        // For credit settlement, any cashBankAccountId passed in is ignored.
        if (settlementType == ExpenseSettlementTypeEnum.Credit)
        {
            var payablesRoot = await AccountManager.GetParentAccountByIdentifierAsync(
                "TradePayables");

            if (payablesRoot.IsFailed || payablesRoot.Value is null)
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["TradePayablesRootNotFound"]);

            // A-P leg: NO cash bank id.
            return Result.Ok((payablesRoot.Value.Id, (Guid?)null, EntryTypeEnum.TradePayable));
        }

        // Cash settlement requires a chosen account, and a null or empty id fails before any
        // lookup.
        if (cashBankAccountId is null || cashBankAccountId == Guid.Empty)
            return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankAccountRequired"]);

        var cashBankRootResult = await AccountManager.GetParentAccountByIdentifierAsync(
            "CashBankAccount");

        if (cashBankRootResult.IsFailed || cashBankRootResult.Value is null)
            return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankRootNotFound"]);

        var cashBankAccountResult = await AccountManager.GetAsync(cashBankAccountId.Value);

        if (cashBankAccountResult.IsFailed || cashBankAccountResult.Value is null)
            return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankAccountNotFound"]);

        // The chosen account must be a direct child of the cash/bank root. A grandchild or an
        // account under another root is rejected.
        if (cashBankAccountResult.Value.ParentId != cashBankRootResult.Value.Id)
            return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankAccountNotChild"]);

        // The leaf is returned twice: once as the account to credit, and once as the
        // CashBankAccountId stored on the header for display.
        var leaf = cashBankAccountResult.Value.Id;
        return Result.Ok((leaf, (Guid?)leaf, EntryTypeEnum.Payment));
    }

    // ===================================================================
    // Private helpers — payable
    // ===================================================================

    private async Task<Guid> OpenPayableAsync(
        Guid expenseId, decimal amount, DateTime payableDate,
        DateTime? dueDate, Guid categoryId, Guid? supplierId,
        string? supplierName, string? memo, Guid? branchId,
        string incurReferenceId)
    {
        // The payable id is generated here and returned, so the caller can store it on the expense
        // header.
        var payableId = GuidGenerator.Create();

        var payable = PayableEntity.Create(new CreatePayableArgs
        {
            Id = payableId,
            Amount = amount,
            PayableDate = payableDate,
            DueDate = dueDate,
            OriginType = PayableOriginEnum.Expense,
            OriginId = expenseId,
            CategoryId = categoryId,
            SupplierId = supplierId,
            SupplierName = supplierName,
            Memo = memo,
            BranchId = branchId,
            IncurReferenceId = incurReferenceId,
        });

        // Inserted with autoSave inside the caller's unit of work, so a later failure rolls this
        // row back too.
        await PayableRepository.InsertAsync(payable, autoSave: true);
        return payableId;
    }

    // ===================================================================
    // Private helpers — journal builders
    // ===================================================================

    private static List<CreateJournalDto> BuildIncurJournalPair(
        Guid expenseAccountId, Guid creditAccountId,
        decimal amount, DateTime requestDate,
        string referenceId, string notes,
        EntryTypeEnum entryType)
    {
        // Both rows carry the same amount, date, reference, notes and entry type, so the pair
        // always balances. The first row is the debit and the second the credit.
        return new List<CreateJournalDto>
        {
            new()
            {
                AccountId = expenseAccountId,
                RequestDate = requestDate,
                Debit = amount,
                Credit = null,
                ForeignCurrencyDebit = null,
                ForeignCurrencyCredit = null,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.Incur,
                EntryType = entryType,
                Status = JournalStatusEnum.Posted,
            },
            new()
            {
                AccountId = creditAccountId,
                RequestDate = requestDate,
                Debit = null,
                Credit = amount,
                ForeignCurrencyDebit = null,
                ForeignCurrencyCredit = null,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.Incur,
                EntryType = entryType,
                Status = JournalStatusEnum.Posted,
            }
        };
    }

    /// <summary>
    /// This finds the incur pair by the debit journal's reference instead of by id. It keeps only
    /// Posted rows, takes the two latest by creation time (an edit's new pair shares the reference
    /// with the pairs it replaced), and fails unless exactly two are found.
    /// </summary>
    private async Task<Result<List<JournalDto>>> LoadOriginalPostedPairAsync(JournalEntity originalDebitJournal)
    {
        // The query filters on the debit journal's reference. Journal details are not loaded
        // because only the amounts and ids are read.
        var queryableResult = await JournalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs(
            ReferenceId: originalDebitJournal.ReferenceId,
            IncludeDetails: false));

        if (queryableResult.IsFailed)
            return Result.Fail<List<JournalDto>>(Localizer["ExpenseOriginalJournalLookupFailed"]);

        // Taking two rows before the count check means a reference with more than two Posted rows
        // still returns the newest two.
        var pair = (await AsyncExecuter.ToListAsync(
            queryableResult.Value
                .Where(x => x.Status == JournalStatusEnum.Posted)
                .OrderByDescending(x => x.CreationTime)
                .Take(2)))
            .Select(x => x.ToJournalDto())
            .ToList();

        // Zero or one Posted row, for example if a leg was already reversed elsewhere, fails the
        // update or delete rather than posting a one-sided reversal.
        if (pair.Count != 2)
            return Result.Fail<List<JournalDto>>(Localizer["ExpenseOriginalJournalPairNotFound"]);

        return Result.Ok(pair);
    }

    private static Guid PickDebitJournalId(List<JournalDto> created, Guid expenseAccountId)
    {
        // The exact match is a positive debit on the expense account. The fallback takes any row
        // with a positive debit, and Guid.Empty means none was found, which callers treat as a
        // failure.
        var debit = created.FirstOrDefault(j => j.AccountId == expenseAccountId && j.Debit > 0);
        if (debit != null) return debit.Id;

        var anyDebit = created.FirstOrDefault(j => j.Debit > 0);
        return anyDebit?.Id ?? Guid.Empty;
    }

    private static Guid PickNewDebitJournalId(List<JournalDto> created, Guid newExpenseAccountId, string newReferenceId)
    {
        // The fallback keeps the Incur and reference conditions, so even the looser match can
        // never pick a reversal row.
        var debit = created.FirstOrDefault(j =>
            j.AccountId == newExpenseAccountId
            && j.Debit > 0
            && j.TransactionType == TransactionTypeEnum.Incur
            && j.ReferenceId == newReferenceId);
        if (debit != null) return debit.Id;

        var anyDebit = created.FirstOrDefault(j =>
            j.Debit > 0
            && j.TransactionType == TransactionTypeEnum.Incur
            && j.ReferenceId == newReferenceId);
        return anyDebit?.Id ?? Guid.Empty;
    }

    private static string BuildExpenseReferenceId(Guid expenseId) => $"EXPENSE_{expenseId}";
    /// <summary>
    /// Guid.NewGuid is used instead of GuidGenerator, so reversal references never repeat even for
    /// the same expense.
    /// </summary>
    private static string BuildReversalReferenceId(Guid expenseId) => $"EXPENSE_REV_{expenseId}_{Guid.NewGuid()}";
    /// <summary>
    /// The notes are built as follows. With no payee and no memo the result is empty. With only
    /// memo "M" it is "M". With only payee "P" it is "Payee: P". With both it is "Payee: P | M".
    /// Whitespace-only values count as absent.
    /// </summary>
    private static string BuildExpenseNotes(string? payee, string? memo)
    {
        if (string.IsNullOrWhiteSpace(payee) && string.IsNullOrWhiteSpace(memo))
            return string.Empty;
        if (string.IsNullOrWhiteSpace(payee))
            return memo ?? string.Empty;
        return string.IsNullOrWhiteSpace(memo) ? $"Payee: {payee}" : $"Payee: {payee} | {memo}";
    }
    private static string BuildReversalNotes(Guid expenseId) => $"Reversal of Expense {expenseId}";

    // ===================================================================
    // Private helpers — enrichment
    // ===================================================================

    private async Task<List<ExpenseDto>> EnrichExpensesAsync(List<ExpenseEntity> entities)
    {
        // An empty input returns early, so no lookup queries run for an empty page.
        if (entities.Count == 0)
            return new List<ExpenseDto>();

        // Ids are deduplicated so that each category, account and journal is fetched once, however
        // many expenses share it.
        var categoryIds = entities.Select(e => e.CategoryId).Distinct().ToList();
        var cashBankIds = entities.Where(e => e.CashBankAccountId.HasValue)
            .Select(e => e.CashBankAccountId!.Value).Distinct().ToList();
        var journalIds = entities.Select(e => e.JournalId).Distinct().ToList();

        var categoryQuery = (await ExpenseCategoryRepository.GetQueryableAsync())
            .Where(x => categoryIds.Contains(x.Id));
        var categories = (await AsyncExecuter.ToListAsync(categoryQuery))
            .ToDictionary(x => x.Id, x => x.Name);

        var accounts = new Dictionary<Guid, AccountEntity>();
        // The account query is skipped when no expense on the page is cash-settled.
        if (cashBankIds.Count > 0)
        {
            var accountQuery = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs()))
                .Value.Where(x => cashBankIds.Contains(x.Id));
            accounts = (await AsyncExecuter.ToListAsync(accountQuery)).ToDictionary(x => x.Id, x => x);
        }

        var journalStatuses = new Dictionary<Guid, JournalStatusEnum>();
        // Journals are fetched one at a time by id, so this loop makes one call per distinct
        // linked journal.
        foreach (var jid in journalIds)
        {
            var journalResult = await JournalManager.GetAsync(jid);
            if (!journalResult.IsFailed && journalResult.Value is not null)
                journalStatuses[jid] = journalResult.Value.Status;
        }

        var dtos = new List<ExpenseDto>();
        foreach (var entity in entities)
        {
            var dto = entity.ToExpenseDto();

            // A category that no longer exists yields an empty name instead of failing the read.
            dto.CategoryName = categories.TryGetValue(entity.CategoryId, out var cn) ? cn : string.Empty;

            if (entity.CashBankAccountId.HasValue && accounts.TryGetValue(entity.CashBankAccountId.Value, out var acc))
            {
                dto.CashBankAccountName = acc.EnglishName;
                dto.CashBankAccountCode = acc.Code;
            }

            // A linked journal that cannot be loaded is reported as Draft, not as an error.
            dto.JournalStatus = journalStatuses.TryGetValue(entity.JournalId, out var st)
                ? st
                : JournalStatusEnum.Draft;

            dtos.Add(dto);
        }

        return dtos;
    }
}
