/*
 * Records an expense as a balanced pair of journal legs, and later edits or deletes it by posting
 * mirror-image reversal legs instead of removing the original entries. Each write call does its
 * checks in order: amount, settlement rules, linked journal status and payable settlement. It then
 * resolves the debit account from the category and the credit account from the settlement type,
 * submits every leg in one JournalAppService.CreateAsync call, and only afterwards touches
 * payables, the cheque voucher and the expense row. Journal groups are tied together by a
 * reference id built from the expense id. Responses are filled in by EnrichExpensesAsync, which
 * adds category, cash/bank account and journal status.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Shared.Common;
using Melteria.Shared.Domain.Shared.Constants.Roles;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Microsoft.AspNetCore.Authorization;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Args.Expense;
using RenneVel.GeneralLedger.Args.Payables;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Payables;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Expense
{
    public class ExpenseAppService : GeneralLedgerAppService, IExpenseAppService
    {
        private readonly IRepository<ExpenseEntity, Guid> ExpenseRepository;
        private readonly IRepository<ExpenseCategoryEntity, Guid> ExpenseCategoryRepository;
        private readonly IRepository<PayableEntity, Guid> PayableRepository;
        private readonly AccountManager AccountManager;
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

        #region Expense Operations

        [Authorize("GeneralLedger.Expenses")]
        public async Task<ResultDto<PagedResultDto<ExpenseDto>>> GetListAsync(ExpenseGetListDto input)
        {
            // Each filter is applied only when its input is set. CreationTime breaks ties between
            // expenses on the same date so that paging stays stable.
            IQueryable<ExpenseEntity> queryable = (await ExpenseRepository.GetQueryableAsync())
                .WhereIf(input.FromDate != null, x => x.ExpenseDate >= input.FromDate)
                .WhereIf(input.ToDate != null, x => x.ExpenseDate <= input.ToDate)
                .WhereIf(input.CategoryId != null, x => x.CategoryId == input.CategoryId)
                .WhereIf(input.SettlementType != null, x => x.SettlementType == input.SettlementType)
                .WhereIf(input.SupplierId != null, x => x.SupplierId == input.SupplierId)
                .WhereIf(input.BranchId != null, x => x.BranchId == input.BranchId)
                .OrderByDescending(x => x.ExpenseDate)
                .ThenByDescending(x => x.CreationTime);

            // The count is taken before Skip and Take, so it is the total across all pages.
            var totalCount = await AsyncExecuter.CountAsync(queryable);
            var items = await AsyncExecuter.ToListAsync(
                queryable.Skip(input.SkipCount).Take(input.MaxResultCount));

            var dtos = await EnrichExpensesAsync(items);

            return Result.Ok(new PagedResultDto<ExpenseDto>(totalCount, dtos))
                .ToResultDto();
        }

        /// <summary>
        /// Read a single Expense with its linked journal status (so the UI
        /// can disable Edit/Delete on already-settled or already-voided expenses).
        /// </summary>
        [Authorize("GeneralLedger.Expenses")]
        public async Task<ResultDto<ExpenseDto>> GetAsync(Guid id)
        {
            // Lookup is by id only; a missing row becomes a localized failure rather than an
            // exception.
            var entity = await ExpenseRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseNotFound"]).ToResultDto();

            // The single entity goes through the batch enrichment path. First() cannot throw
            // because EnrichExpensesAsync returns one DTO for each entity it is given.
            var enriched = (await EnrichExpensesAsync(new List<ExpenseEntity> { entity })).First();
            return Result.Ok(enriched).ToResultDto();
        }

        /// <summary>
        /// ABP's automatic unit of work is switched off for this method, so the work is handed to
        /// the base class's BeginTransaction helper together with its input.
        /// </summary>
        [Authorize("GeneralLedger.Expenses.Create")]
        [UnitOfWork(IsDisabled = true)]
        public async Task<ResultDto<ExpenseDto>> CreateAsync(CreateExpenseDto input)
        {
            return await BeginTransaction(CreateInternalAsync, input);
        }

        private async Task<ResultDto<ExpenseDto>> CreateInternalAsync(CreateExpenseDto input)
        {
            // Zero counts as invalid, as do negative amounts, so every posted leg carries a
            // strictly positive value.
            if (input.Amount <= 0)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseAmountMustBePositive"]).ToResultDto();

            // Validate cheque fields when the settlement type is Cheque.
            var chequeGuard = ValidateChequeFields(input.SettlementType, input.ChequeNumber, input.ChequeDate);
            if (chequeGuard.IsFailed)
                return Result.Fail<ExpenseDto>(chequeGuard.Errors).ToResultDto();

            // 1. Resolve the expense (debit) account from the picked category
            var expenseAccountResult = await ResolveExpenseAccountIdAsync(input.CategoryId);
            if (expenseAccountResult.IsFailed)
                return Result.Fail<ExpenseDto>(expenseAccountResult.Errors).ToResultDto();
            var expenseAccountId = expenseAccountResult.Value;

            // 2. Resolve the credit leg from the settlement type
            var creditLegResult = await ResolveCreditLegAsync(input.SettlementType, input.CashBankAccountId);
            if (creditLegResult.IsFailed)
                return Result.Fail<ExpenseDto>(creditLegResult.Errors).ToResultDto();
            // For a Payable settlement leafCashBank is null. For Cash and Cheque it equals
            // creditAccountId, and that id is what gets stored on the expense.
            var (creditAccountId, leafCashBank, creditEntryType) = creditLegResult.Value;

            // If both legs hit one account they would cancel out. This can happen when a category
            // maps to the same account as the chosen cash/bank leaf.
            if (expenseAccountId == creditAccountId)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseLegsMustDiffer"]).ToResultDto();

            // 3. Incur pair — Dr expense / Cr credit leg (Cash/Bank or Payable)
            var expenseId = GuidGenerator.Create();
            // SpecifyKind only relabels the Kind and does not shift the clock value. For example,
            // an unspecified 10:00 becomes 10:00 UTC.
            var requestDate = DateTime.SpecifyKind(input.ExpenseDate, DateTimeKind.Utc);
            // The id is generated before the row exists, so the journals and the payable can
            // reference the expense before it is inserted.
            var referenceId = BuildExpenseReferenceId(expenseId);

            var journals = BuildIncurJournalPair(
                expenseAccountId: expenseAccountId,
                creditAccountId: creditAccountId,
                amount: input.Amount,
                requestDate: requestDate,
                referenceId: referenceId,
                notes: BuildExpenseNotes(input.Payee, input.Memo),
                entryType: creditEntryType,
                branchId: input.BranchId,
                supplierId: input.SupplierId);

            // Resolved lazily from the service provider rather than injected. Both legs go in a
            // single CreateAsync call.
            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail<ExpenseDto>(journalResult.Errors).ToResultDto();

            // Guid.Empty means no debit leg came back. Creation stops there, before any payable or
            // expense row is written.
            var debitJournalId = PickDebitJournalId(journalResult.Value, expenseAccountId);
            if (debitJournalId == Guid.Empty)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseJournalLinkFailed"]).ToResultDto();

            // 4. Open a payable only if the settlement is on credit.
            Guid? payableId = null;
            // Cash and Cheque settlements leave PayableId null. Only the credit purchase creates a
            // liability row.
            if (input.SettlementType == ExpenseSettlementTypeEnum.Payable)
            {
                payableId = await OpenPayableAsync(
                    expenseId: expenseId,
                    amount: input.Amount,
                    payableDate: requestDate,
                    dueDate: input.DueDate,
                    categoryId: input.CategoryId,
                    supplierId: input.SupplierId,
                    supplierName: input.SupplierName,
                    memo: input.Memo,
                    branchId: input.BranchId,
                    incurReferenceId: referenceId);
            }

            // 5. Create the Expense entity; cheque metadata is kept only for the Cheque leg.
            var entity = ExpenseEntity.Create(new CreateExpenseArgs
            {
                Id = expenseId,
                Amount = input.Amount,
                ExpenseDate = requestDate,
                CategoryId = input.CategoryId,
                SettlementType = input.SettlementType,
                CashBankAccountId = leafCashBank,
                SupplierId = input.SupplierId,
                SupplierName = input.SupplierName,
                PayableId = payableId,
                DueDate = input.DueDate,
                Payee = input.Payee,
                Memo = input.Memo,
                BranchId = input.BranchId,
                JournalId = debitJournalId,
                ChequeNumber = input.SettlementType == ExpenseSettlementTypeEnum.Cheque ? input.ChequeNumber : null,
                ChequeDate = input.SettlementType == ExpenseSettlementTypeEnum.Cheque ? input.ChequeDate : null,
                ChequeBankName = input.SettlementType == ExpenseSettlementTypeEnum.Cheque ? input.ChequeBankName : null
            });

            // A voucher is issued when the leg is Cheque.
            if (input.SettlementType == ExpenseSettlementTypeEnum.Cheque)
            {
                // The voucher is assigned before the insert, so the saved row already carries its
                // number. The expense date (not today) is passed to the issuer.
                var voucherNo = await IssueChequeVoucherNoAsync(input.BranchId, requestDate);
                entity.AssignVoucherNo(voucherNo);
            }

            // autoSave flushes immediately, so the row exists when EnrichExpensesAsync runs its
            // queries.
            await ExpenseRepository.InsertAsync(entity, autoSave: true);

            // 6. Build fully-enriched DTO for the response
            var enriched = (await EnrichExpensesAsync(new List<ExpenseEntity> { entity })).First();
            return Result.Ok(enriched).ToResultDto();
        }

        /// <summary>
        /// Edit an existing expense.
        /// <para>
        /// <b>Constraint:</b> editing is only allowed while the linked journal is neither reversed
        /// nor voided AND, if a payable is attached, the payable has zero <c>AmountSettled</c>.
        /// The original journal pair is reversed here and a replacement pair is inserted.
        /// </para>
        /// <para>
        /// Any previous payable row is removed (no orphan vendor liability).
        /// If the new expense is on credit, a fresh payable is opened with origin
        /// <see cref="PayableOriginEnum.Expense"/>.
        /// </para>
        /// </summary>
        [Authorize("GeneralLedger.Expenses.Edit")]
        [UnitOfWork(IsDisabled = true)]
        public async Task<ResultDto<ExpenseDto>> UpdateAsync(Guid id, UpdateExpenseDto input)
        {
            return await BeginTransaction(UpdateInternalAsync, id, input);
        }

        private async Task<ResultDto<ExpenseDto>> UpdateInternalAsync(Guid id, UpdateExpenseDto input)
        {
            // The same positive-amount rule as creation, checked before any database read.
            if (input.Amount <= 0)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseAmountMustBePositive"]).ToResultDto();

            // 1. Load existing expense
            var entity = await ExpenseRepository.FirstOrDefaultAsync(x => x.Id == id);
            // Drawer-origin rows are rejected before any journal or payable lookup.
            if (entity is null)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseNotFound"]).ToResultDto();

            // Drawer-origin expenses are read-only; only the cash receipt may be corrected.
            if (entity.SettlementType == ExpenseSettlementTypeEnum.FromDrawer)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseFromDrawerReadOnly"]).ToResultDto();

            // Validate cheque fields when the new settlement type is Cheque.
            var chequeGuard = ValidateChequeFields(input.SettlementType, input.ChequeNumber, input.ChequeDate);
            if (chequeGuard.IsFailed)
                return Result.Fail<ExpenseDto>(chequeGuard.Errors).ToResultDto();

            // 2. Confirm the linked journal exists and is neither reversed nor voided (constraint)
            var originalJournalResult = await JournalManager.GetAsync(entity.JournalId);
            // A failed lookup and a missing journal are collapsed into null, so both produce the
            // same not-found error.
            JournalEntity? originalDebitJournal = originalJournalResult.IsFailed ? null : originalJournalResult.Value;
            if (originalDebitJournal is null)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseLinkedJournalNotFound"]).ToResultDto();
            // Any other status, such as Pending, lets the edit continue.
            if (originalDebitJournal.Status == JournalStatusEnum.Reversed
                || originalDebitJournal.Status == JournalStatusEnum.Voided)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseAlreadyReversedOrVoided"]).ToResultDto();

            // 3. Confirm any original payable has not been partially settled (constraint)
            PayableEntity? existingPayable = null;
            // If PayableId is set but no row is found, existingPayable stays null; the edit then
            // goes on and no payable is deleted.
            if (entity.PayableId.HasValue)
            {
                existingPayable = await PayableRepository
                    .FirstOrDefaultAsync(x => x.Id == entity.PayableId.Value);
                if (existingPayable is not null && existingPayable.AmountSettled > 0)
                    return Result.Fail<ExpenseDto>(Localizer["ExpensePayableAlreadySettled"]).ToResultDto();
            }

            // 4. Resolve the new expense (debit) account from the picked category
            var expenseAccountResult = await ResolveExpenseAccountIdAsync(input.CategoryId);
            if (expenseAccountResult.IsFailed)
                return Result.Fail<ExpenseDto>(expenseAccountResult.Errors).ToResultDto();
            var newExpenseAccountId = expenseAccountResult.Value;

            // Resolve the new credit leg from settlement type: Cash/Bank posts to the chosen leaf account;
            // Payable posts to TradePayables (EntryType.Payable).
            var creditLegResult = await ResolveCreditLegAsync(input.SettlementType, input.CashBankAccountId);
            if (creditLegResult.IsFailed)
                return Result.Fail<ExpenseDto>(creditLegResult.Errors).ToResultDto();
            // leafCashBank from the new settlement replaces the stored cash/bank account, or
            // clears it to null for Payable.
            var (newCreditAccountId, leafCashBank, creditEntryType) = creditLegResult.Value;

            // The same-account guard as in creation, applied to the new legs.
            if (newExpenseAccountId == newCreditAccountId)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseLegsMustDiffer"]).ToResultDto();

            // 5. Capture original pair (debit + credit legs) so we can mirror it in the reversal
            var originalPairResult = await LoadOriginalPostedPairAsync(originalDebitJournal);
            if (originalPairResult.IsFailed)
                return Result.Fail<ExpenseDto>(originalPairResult.Errors).ToResultDto();
            // Every Normal-type leg sharing the linked journal's reference id is reversed, not
            // just the debit journal stored on the expense.
            var originalPair = originalPairResult.Value;

            // Reversal legs are added first and the new incur pair after them, so one CreateAsync
            // call carries both.
            var journals = new List<CreateJournalDto>();
            // Reversals are dated at the moment of the edit, while the new pair uses the user's
            // expense date.
            var reversalRequestDate = DateTime.UtcNow;
            // The embedded new Guid gives each reversal batch its own reference id, distinct from
            // the incur reference.
            var reversalReferenceId = BuildReversalReferenceId(entity.Id);
            var reversalNotes = BuildReversalNotes(entity.Id);

            // 6. Reversal pair — flip every original leg
            foreach (var original in originalPair)
            {
                // Each leg's sides are swapped. An original leg of Debit 250, Credit null becomes
                // Debit null, Credit 250, because a null Credit fails the "> 0" test.
                // OriginalJournalId links each reversal leg to the leg it mirrors.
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
                    ExchangeRate = 0,
                    TransactionType = TransactionTypeEnum.Reversal,
                    EntryType = EntryTypeEnum.Reversal,
                    Status = JournalStatusEnum.Pending,
                    OriginalJournalId = original.Id,
                    BranchId = entity.BranchId,
                    UseHeadOfficeBranch = true
                });
            }

            // 7. New incur pair — Dr new expense / Cr new credit leg (Cash/Bank or Payable)
            var newRequestDate = DateTime.SpecifyKind(input.ExpenseDate, DateTimeKind.Utc);
            // The result equals the original incur reference because both are built from
            // entity.Id. Reversal legs carry the EXPENSE_REV_ prefix instead, which keeps them out
            // of the lookup below.
            var newReferenceId = BuildExpenseReferenceId(entity.Id);

            journals.AddRange(BuildIncurJournalPair(
                expenseAccountId: newExpenseAccountId,
                creditAccountId: newCreditAccountId,
                amount: input.Amount,
                requestDate: newRequestDate,
                referenceId: newReferenceId,
                notes: BuildExpenseNotes(input.Payee, input.Memo),
                entryType: creditEntryType,
                branchId: input.BranchId,
                supplierId: input.SupplierId));

            // Submit reversals + new pair in one create-group.
            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            // If this fails, the method returns before any payable is deleted or the expense row
            // is changed.
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail<ExpenseDto>(journalResult.Errors).ToResultDto();

            // Reversal legs also live in this group, so the debit-leg lookup is
            // narrowed to the new reference id and the Normal transaction type.
            var newDebitJournalId = PickNewDebitJournalId(journalResult.Value, newExpenseAccountId, newReferenceId);
            // Guid.Empty here means neither the strict nor the looser filter matched a new debit
            // leg.
            if (newDebitJournalId == Guid.Empty)
                return Result.Fail<ExpenseDto>(Localizer["ExpenseJournalLinkFailed"]).ToResultDto();

            // 8. Delete the original payable (the journal pair it backed is reversed)
            if (existingPayable is not null)
                await PayableRepository.DeleteAsync(existingPayable, autoSave: true);

            // Open a new payable only if the new settlement is on credit.
            Guid? newPayableId = null;
            // The new payable reuses the expense id as its origin and the new reference as its
            // incur reference.
            if (input.SettlementType == ExpenseSettlementTypeEnum.Payable)
            {
                newPayableId = await OpenPayableAsync(
                    expenseId: entity.Id,
                    amount: input.Amount,
                    payableDate: newRequestDate,
                    dueDate: input.DueDate,
                    categoryId: input.CategoryId,
                    supplierId: input.SupplierId,
                    supplierName: input.SupplierName,
                    memo: input.Memo,
                    branchId: input.BranchId,
                    incurReferenceId: newReferenceId);
            }

            // 9. Update the Expense entity field-by-field
            entity.Update(new UpdateExpenseArgs
            {
                Amount = input.Amount,
                ExpenseDate = newRequestDate,
                CategoryId = input.CategoryId,
                SettlementType = input.SettlementType,
                CashBankAccountId = leafCashBank,
                SupplierId = input.SupplierId,
                SupplierName = input.SupplierName,
                PayableId = newPayableId,
                DueDate = input.DueDate,
                Payee = input.Payee,
                Memo = input.Memo,
                BranchId = input.BranchId,
                JournalId = newDebitJournalId
            });

            // Apply or clear cheque metadata based on the new settlement type.
            entity.SetCheque(
                chequeNumber: input.SettlementType == ExpenseSettlementTypeEnum.Cheque ? input.ChequeNumber : null,
                chequeDate: input.SettlementType == ExpenseSettlementTypeEnum.Cheque ? input.ChequeDate : null,
                chequeBankName: input.SettlementType == ExpenseSettlementTypeEnum.Cheque ? input.ChequeBankName : null);

            // A new voucher is issued when the new leg is Cheque and the prior expense had none.
            if (input.SettlementType == ExpenseSettlementTypeEnum.Cheque && entity.VoucherNo == null)
            {
                // This only runs when VoucherNo is null, so an expense that already had a voucher
                // keeps that number when it is edited.
                var voucherNo = await IssueChequeVoucherNoAsync(input.BranchId, newRequestDate);
                entity.AssignVoucherNo(voucherNo);
            }

            // Saved last, after journals and payables, with an immediate flush before enrichment.
            await ExpenseRepository.UpdateAsync(entity, autoSave: true);

            // 10. Build fully-enriched DTO for the response
            var enriched = (await EnrichExpensesAsync(new List<ExpenseEntity> { entity })).First();
            return Result.Ok(enriched).ToResultDto();
        }

        /// <summary>
        /// The same disabled unit of work and BeginTransaction pattern as create and update.
        /// </summary>
        [Authorize("GeneralLedger.Expenses.Delete")]
        [UnitOfWork(IsDisabled = true)]
        public async Task<ResultDto> DeleteAsync(Guid id)
        {
            return await BeginTransaction(DeleteInternalAsync, id);
        }

        /// <summary>
        /// Deletes an expense under the same constraints as editing: the original journal pair
        /// is reversed and any unsettled payable is removed together with the expense.
        /// </summary>
        private async Task<ResultDto> DeleteInternalAsync(Guid id)
        {
            // Deletion repeats update's guards in the same order: existence, drawer origin,
            // journal status and payable settlement.
            var entity = await ExpenseRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
                return Result.Fail(Localizer["ExpenseNotFound"]).ToResultDto();

            if (entity.SettlementType == ExpenseSettlementTypeEnum.FromDrawer)
                return Result.Fail(Localizer["ExpenseFromDrawerReadOnly"]).ToResultDto();

            // A failed journal lookup is treated the same as a missing journal.
            var originalJournalResult = await JournalManager.GetAsync(entity.JournalId);
            JournalEntity? originalDebitJournal = originalJournalResult.IsFailed ? null : originalJournalResult.Value;
            if (originalDebitJournal is null)
                return Result.Fail(Localizer["ExpenseLinkedJournalNotFound"]).ToResultDto();
            if (originalDebitJournal.Status == JournalStatusEnum.Reversed
                || originalDebitJournal.Status == JournalStatusEnum.Voided)
                return Result.Fail(Localizer["ExpenseAlreadyReversedOrVoided"]).ToResultDto();

            // A settled payable of any amount above zero blocks deletion. A PayableId with no
            // matching row is skipped.
            PayableEntity? existingPayable = null;
            if (entity.PayableId.HasValue)
            {
                existingPayable = await PayableRepository
                    .FirstOrDefaultAsync(x => x.Id == entity.PayableId.Value);
                if (existingPayable is not null && existingPayable.AmountSettled > 0)
                    return Result.Fail(Localizer["ExpensePayableAlreadySettled"]).ToResultDto();
            }

            // The reversal covers every Normal leg under the linked journal's reference id.
            var originalPairResult = await LoadOriginalPostedPairAsync(originalDebitJournal);
            if (originalPairResult.IsFailed)
                return Result.Fail(originalPairResult.Errors).ToResultDto();
            var originalPair = originalPairResult.Value;

            // Only reversal legs are submitted here. Unlike update, no replacement pair is added.
            var journals = new List<CreateJournalDto>();
            var reversalRequestDate = DateTime.UtcNow;
            var reversalReferenceId = BuildReversalReferenceId(entity.Id);
            var reversalNotes = BuildReversalNotes(entity.Id);

            // Reversal pair — flip every original leg
            foreach (var original in originalPair)
            {
                // The leg flip matches update: a credit amount becomes a debit and a debit becomes
                // a credit, each tied back through OriginalJournalId.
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
                    ExchangeRate = 0,
                    TransactionType = TransactionTypeEnum.Reversal,
                    EntryType = EntryTypeEnum.Reversal,
                    Status = JournalStatusEnum.Pending,
                    OriginalJournalId = original.Id,
                    BranchId = entity.BranchId,
                    UseHeadOfficeBranch = true
                });
            }

            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            // The payable and expense rows are removed only after the reversal legs are accepted.
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail(journalResult.Errors).ToResultDto();

            // The payable row is deleted before the expense row that points to it.
            if (existingPayable is not null)
                await PayableRepository.DeleteAsync(existingPayable, autoSave: true);

            await ExpenseRepository.DeleteAsync(entity, autoSave: true);

            return Result.Ok().ToResultDto();
        }

        /// <summary>
        /// Resolves the debit-leg GL AccountId from the picked category. Falls back to the
        /// "ExpenseAccount" root when the category has no mapped sub-account.
        /// </summary>
        private async Task<Result<Guid>> ResolveExpenseAccountIdAsync(Guid categoryId)
        {
            // An unknown category stops both create and update before any account lookup.
            var category = await ExpenseCategoryRepository.FirstOrDefaultAsync(x => x.Id == categoryId);
            if (category is null)
                return Result.Fail<Guid>(Localizer["ExpenseCategoryNotFound"]);

            // A Guid.Empty sub-account is treated as unmapped and falls through to the root
            // account.
            if (category.ExpenseSubAccountId.HasValue && category.ExpenseSubAccountId.Value != Guid.Empty)
            {
                // A mapped but unresolvable sub-account fails outright instead of falling back to
                // the root.
                var subAccountResult = await AccountManager.GetAsync(category.ExpenseSubAccountId.Value);
                if (subAccountResult.IsFailed || subAccountResult.Value is null)
                    return Result.Fail<Guid>(Localizer["ExpenseSubAccountNotFound"]);
                return Result.Ok(subAccountResult.Value.Id);
            }

            // The root "ExpenseAccount" account is located by identifier and used directly as the
            // debit account.
            var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("ExpenseAccount");
            if (rootResult.IsFailed || rootResult.Value is null)
                return Result.Fail<Guid>(Localizer["ExpenseAccountRootNotFound"]);
            return Result.Ok(rootResult.Value.Id);
        }

        /// <summary>
        /// Resolves the credit-leg GL account + entry type.
        /// <list type="bullet">
        /// <item>Payable → TradePayables GL root + <see cref="EntryTypeEnum.Payable"/> so the payables report voucher retains its current shape.</item>
        /// <item>Cash/Bank/Cheque → leaf account under CashBankAccount with <see cref="EntryTypeEnum.Normal"/>.</item>
        /// </list>
        /// </summary>
        private async Task<Result<(Guid CreditAccountId, Guid? LeafCashBankId, EntryTypeEnum EntryType)>> ResolveCreditLegAsync(
            ExpenseSettlementTypeEnum settlementType,
            Guid? cashBankAccountId)
        {
            // This rejects FromDrawer for a new settlement, on top of the callers' checks on the
            // stored settlement.
            if (settlementType == ExpenseSettlementTypeEnum.FromDrawer)
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["ExpenseFromDrawerReadOnly"]);

            // Only Cash, Cheque and Payable get past this point. Any other enum value is reported
            // as invalid.
            if (settlementType is not (ExpenseSettlementTypeEnum.Cash
                or ExpenseSettlementTypeEnum.Cheque or ExpenseSettlementTypeEnum.Payable))
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["ExpenseSettlementTypeInvalid"]);

            if (settlementType == ExpenseSettlementTypeEnum.Payable)
            {
                // The payables leg posts to the TradePayables root itself, and no cash/bank leaf
                // is returned (second element null).
                var payablesRoot = await AccountManager.GetParentAccountByIdentifierAsync("TradePayables");
                if (payablesRoot.IsFailed || payablesRoot.Value is null)
                    return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["TradePayablesRootNotFound"]);
                return Result.Ok<(Guid, Guid?, EntryTypeEnum)>((payablesRoot.Value.Id, null, EntryTypeEnum.Payable));
            }

            // Cash / Bank / Cheque — leaf under CashBankAccount root
            if (!cashBankAccountId.HasValue || cashBankAccountId.Value == Guid.Empty)
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankAccountRequired"]);

            // The root is fetched only to check parentage in the next steps.
            var cashBankRootResult = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (cashBankRootResult.IsFailed || cashBankRootResult.Value is null)
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankRootNotFound"]);

            var cashBankAccountResult = await AccountManager.GetAsync(cashBankAccountId.Value);
            if (cashBankAccountResult.IsFailed || cashBankAccountResult.Value is null)
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankAccountNotFound"]);
            // Only a direct child of the CashBankAccount root passes. A deeper descendant or an
            // account under another root is rejected.
            if (cashBankAccountResult.Value.ParentId != cashBankRootResult.Value.Id)
                return Result.Fail<(Guid, Guid?, EntryTypeEnum)>(Localizer["CashBankAccountNotChild"]);

            var leaf = cashBankAccountResult.Value.Id;
            // The leaf id fills both slots: it is the credit account and the cash/bank id stored
            // on the expense.
            return Result.Ok<(Guid, Guid?, EntryTypeEnum)>((leaf, leaf, EntryTypeEnum.Normal));
        }

        /// <summary>
        /// Cheque fields are validated only when the chosen leg is Cheque. Both
        /// number and date become required as a pair in that case.
        /// </summary>
        private Result ValidateChequeFields(
            ExpenseSettlementTypeEnum settlementType,
            string? chequeNumber,
            DateTime? chequeDate)
        {
            // For Cash and Payable, any cheque input is ignored here, and callers null it out
            // before storing.
            if (settlementType != ExpenseSettlementTypeEnum.Cheque)
                return Result.Ok();

            // Whitespace-only numbers count as missing. The bank name is never required.
            if (string.IsNullOrWhiteSpace(chequeNumber))
                return Result.Fail(Localizer["ChequeNumberRequired"]);
            if (chequeDate is null)
                return Result.Fail(Localizer["ChequeDateRequired"]);

            return Result.Ok();
        }

        /// <summary>
        /// Issues a Cheque voucher via the shared <see cref="ExpenseVoucherNumberIssuer"/>.
        /// Resolves the current request's authority branch (if any) so the voucher is keyed per
        /// branch + series + fiscal year.
        /// </summary>
        private async Task<string> IssueChequeVoucherNoAsync(Guid? branchId, DateTime expenseDate)
        {
            // LazyGetService may return null. The branch name is passed only when the request's
            // branch matches the expense's branch id; otherwise null goes to the issuer.
            var branch = LazyServiceProvider.LazyGetService<AbpExt.BranchAuthority.Abstractions.ICurrentAuthorityBranch>();
            string? branchName = (branch is not null && branch.Id == branchId) ? branch.Name : null;

            // The issuer gets the Cheque series, the branch id, that optional name and the expense
            // date.
            var issuer = LazyServiceProvider.LazyGetRequiredService<ExpenseVoucherNumberIssuer>();
            return await issuer.IssueAsync(
                ExpenseVoucherSeriesEnum.Cheque,
                branchId,
                branchName,
                expenseDate);
        }

        /// <summary>
        /// Opens a fresh payable for an expense settled on the credit leg.
        /// The origin metadata distinguishes expense-born open payables from PO/GRN-born
        /// settlement queue items.
        /// </summary>
        private async Task<Guid> OpenPayableAsync(
            Guid expenseId,
            decimal amount,
            DateTime payableDate,
            DateTime? dueDate,
            Guid categoryId,
            Guid? supplierId,
            string? supplierName,
            string? memo,
            Guid? branchId,
            string? incurReferenceId)
        {
            // The id is generated up front so it can be returned and stored on the expense.
            var payableId = GuidGenerator.Create();
            // OriginType Expense with OriginId set to the expense id ties the payable back to the
            // expense. IncurReferenceId matches the incur journal pair's reference.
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
                IncurReferenceId = incurReferenceId
            });
            // Flushed immediately; the new id is returned for the expense's PayableId.
            await PayableRepository.InsertAsync(payable, autoSave: true);
            return payableId;
        }

        /// <summary>
        /// Builds the canonical incur-pair shape (debit expense, credit settlement leg) for
        /// both Create and Update.
        /// </summary>
        private static List<CreateJournalDto> BuildIncurJournalPair(
            Guid expenseAccountId,
            Guid creditAccountId,
            decimal amount,
            DateTime requestDate,
            string referenceId,
            string notes,
            EntryTypeEnum entryType,
            Guid? branchId,
            Guid? supplierId)
        {
            // For the AP leg we annotate the journal with the supplier as the party
            // so per-supplier balance / settlement queries can find this entry. Cash/Bank legs
            // carry no party.
            bool carryParty = entryType == EntryTypeEnum.Payable && supplierId.HasValue && supplierId.Value != Guid.Empty;

            // Both legs carry the same amount, date, reference, notes, entry type and branch, so
            // the pair balances. Only the credit leg can carry a supplier party.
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
                    ExchangeRate = 0,
                    TransactionType = TransactionTypeEnum.Normal,
                    EntryType = entryType,
                    Status = JournalStatusEnum.Pending,
                    BranchId = branchId,
                    UseHeadOfficeBranch = true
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
                    ExchangeRate = 0,
                    TransactionType = TransactionTypeEnum.Normal,
                    EntryType = entryType,
                    Status = JournalStatusEnum.Pending,
                    BranchId = branchId,
                    UseHeadOfficeBranch = true,
                    PartyType = carryParty ? JournalPartyType.Supplier : null,
                    PartyId = carryParty ? supplierId : null
                }
            };
        }

        /// <summary>
        /// Picks the debit-leg Journal id from a create response, preferring the leg posted
        /// to the expense account and falling back to any debit leg.
        /// </summary>
        private static Guid PickDebitJournalId(List<JournalDto> created, Guid expenseAccountId)
        {
            // The leg matching both the expense account and a positive debit is tried first.
            var debit = created.FirstOrDefault(j => j.AccountId == expenseAccountId && j.Debit > 0);
            // This falls back to the first leg with any positive debit, then to Guid.Empty, which
            // callers treat as a link failure.
            return debit?.Id ?? created.FirstOrDefault(j => j.Debit > 0)?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Locates the brand-new debit-leg Journal id in the post-reversal batch.
        /// Filters on the new ReferenceId, Debit direction, Normal TransactionType, and the
        /// new expense account so the prior reversal leg cannot be misidentified.
        /// </summary>
        private static Guid PickNewDebitJournalId(List<JournalDto> created, Guid newExpenseAccountId, string newReferenceId)
        {
            // All four conditions must hold. Reversal legs fail the Normal-type and reference
            // checks.
            var debit = created.FirstOrDefault(j =>
                j.AccountId == newExpenseAccountId
                && j.Debit > 0
                && j.TransactionType == TransactionTypeEnum.Normal
                && j.ReferenceId == newReferenceId);
            // The new expense account is preferred when more than one debit leg shares the
            // reference.
            if (debit is not null) return debit.Id;

            // Looser fallback — same direction + ref-id only (still keeps reversals out).
            var fallback = created.FirstOrDefault(j =>
                j.Debit > 0
                && j.TransactionType == TransactionTypeEnum.Normal
                && j.ReferenceId == newReferenceId);
            // This drops the account match but keeps the type and reference filters. Guid.Empty if
            // nothing matches.
            return fallback?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// This is deterministic per expense, so create and every update produce the same reference
        /// id.
        /// </summary>
        private static string BuildExpenseReferenceId(Guid expenseId) => $"EXPENSE_{expenseId}";
        /// <summary>
        /// The trailing Guid.NewGuid() makes each call unique, even for the same expense.
        /// </summary>
        private static string BuildReversalReferenceId(Guid expenseId) => $"EXPENSE_REV_{expenseId}_{Guid.NewGuid()}";

        /// <summary>
        /// Builds the journal notes from payee and memo. For example, payee "Courier" with memo
        /// "fuel" gives "Payee: Courier | fuel".
        /// </summary>
        private static string BuildExpenseNotes(string? payee, string? memo)
        {
            // Both blank gives an empty string, not null.
            if (string.IsNullOrWhiteSpace(payee) && string.IsNullOrWhiteSpace(memo))
                return string.Empty;
            // A memo on its own is used as is, without a "Payee:" prefix.
            if (string.IsNullOrWhiteSpace(payee))
                return memo ?? string.Empty;
            // A payee alone gives "Payee: Courier" with no separator.
            if (string.IsNullOrWhiteSpace(memo))
                return $"Payee: {payee}";
            return $"Payee: {payee} | {memo}";
        }

        /// <summary>
        /// All reversal legs of one batch share this note.
        /// </summary>
        private static string BuildReversalNotes(Guid expenseId) => $"Reversal of Expense {expenseId}";

        /// <summary>
        /// Adds CategoryName / CashBankAccount* / JournalStatus to the given Expense DTOs.
        /// </summary>
        private async Task<List<ExpenseDto>> EnrichExpensesAsync(List<ExpenseEntity> entities)
        {
            // An empty input returns at once and skips every query.
            if (entities.Count == 0)
                return new List<ExpenseDto>();

            // Ids are de-duplicated so each lookup loads a record once, however many expenses
            // share it.
            var categoryIds = entities.Select(e => e.CategoryId).Distinct().ToList();
            // Payable expenses have no cash/bank id and are left out here.
            var cashBankIds = entities
                .Where(e => e.CashBankAccountId.HasValue)
                .Select(e => e.CashBankAccountId!.Value)
                .Distinct()
                .ToList();
            var journalIds = entities.Select(e => e.JournalId).Distinct().ToList();

            // Categories are loaded in one query and keyed by id to their name.
            var categoryQuery = (await ExpenseCategoryRepository.GetQueryableAsync())
                .Where(x => categoryIds.Contains(x.Id));
            var categories = (await AsyncExecuter.ToListAsync(categoryQuery))
                .ToDictionary(x => x.Id, x => x.Name);

            // This stays empty when no entity has a cash/bank account, which skips the account
            // query.
            Dictionary<Guid, AccountEntity> accounts = new();
            if (cashBankIds.Count > 0)
            {
                // The manager's filtered query is narrowed to just the needed account ids.
                var accountQuery = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs()))
                    .Value
                    .Where(x => cashBankIds.Contains(x.Id));
                accounts = (await AsyncExecuter.ToListAsync(accountQuery))
                    .ToDictionary(x => x.Id, x => x);
            }

            // Journal status is fetched one-by-one through the manager API.
            var journalStatuses = new Dictionary<Guid, JournalStatusEnum>();
            // Each journal costs one call, so the call count grows with the number of distinct
            // journal ids.
            foreach (var jid in journalIds)
            {
                var journalResult = await JournalManager.GetAsync(jid);
                // Failed or missing journals are left out of the map rather than failing
                // enrichment.
                if (!journalResult.IsFailed && journalResult.Value is not null)
                    journalStatuses[jid] = journalResult.Value.Status;
            }

            var dtos = new List<ExpenseDto>();
            foreach (var entity in entities)
            {
                // The base mapping comes first. The looked-up fields below are laid on top of it.
                var dto = ExpenseMapper.ToExpenseDto(entity);
                // A category that has since been removed shows as an empty name.
                dto.CategoryName = categories.TryGetValue(entity.CategoryId, out var cn) ? cn : string.Empty;

                // Name and code stay unset when the account id is null or the account was not
                // loaded.
                if (entity.CashBankAccountId.HasValue
                    && accounts.TryGetValue(entity.CashBankAccountId.Value, out var acc))
                {
                    dto.CashBankAccountName = acc.EnglishName;
                    dto.CashBankAccountCode = acc.Code;
                }

                // With no status found, the enum's default value is reported.
                dto.JournalStatus = journalStatuses.TryGetValue(entity.JournalId, out var st) ? st : default;
                dtos.Add(dto);
            }
            return dtos;
        }

        /// <summary>
        /// Loads the legs (Debit and Credit) of the original journal group that share
        /// the linked journal's reference id.
        /// </summary>
        private async Task<Result<List<JournalDto>>> LoadOriginalPostedPairAsync(JournalEntity originalDebitJournal)
        {
            // The reference id of the linked debit journal identifies the whole posted group.
            var referenceId = originalDebitJournal.ReferenceId;
            // Only Normal-type legs not yet reversed are taken, so earlier reversal legs and the
            // legs they reversed are never reversed again.
            var siblingsQuery = (await JournalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs()))
                .Value
                .Where(x => x.ReferenceId == referenceId
                    && x.TransactionType == TransactionTypeEnum.Normal
                    && x.Status != JournalStatusEnum.Reversed);

            var siblings = await AsyncExecuter.ToListAsync(siblingsQuery);

            // Legs with neither a positive debit nor a positive credit are dropped, since the flip
            // would give them no amount.
            var pair = siblings
                .Select(x => JournalMapper.ToJournalDto(x))
                .Where(j => j.Debit > 0 || j.Credit > 0)
                .ToList();
            // An empty group fails the edit or delete before anything is posted.
            if (pair.Count == 0)
                return Result.Fail<List<JournalDto>>(Localizer["ExpenseLinkedJournalLegsNotFound"]);

            return Result.Ok(pair);
        }
        #endregion
    }
}
