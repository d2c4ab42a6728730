/*
 * Serves supplier payables as a filtered, sorted and paged list or a single lookup, and settles
 * part or all of a payable's outstanding amount. Settlement runs in its own transaction. It checks
 * the amount and the chosen cash or bank account, posts a two-leg journal through
 * JournalAppService, then records the payment on the payable. Every path that returns payables
 * goes through EnrichAsync, which adds expense category names in one batch query before mapping to
 * DTOs. Failures come back as localized Result errors rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Expense;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Payables
{
    # region Application service.

    public class PayableAppService : GeneralLedgerAppService, IPayableAppService
    {
        private readonly IRepository<PayableEntity, Guid> PayableRepository;
        private readonly IRepository<ExpenseCategoryEntity, Guid> ExpenseCategoryRepository;
        private readonly AccountManager AccountManager;
        private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

        # region Constructor.

        public PayableAppService(
            IRepository<PayableEntity, Guid> payableRepository,
            IRepository<ExpenseCategoryEntity, Guid> expenseCategoryRepository,
            AccountManager accountManager,
            IStringLocalizer<GeneralLedgerResource> localizer)
        {
            PayableRepository = payableRepository;
            ExpenseCategoryRepository = expenseCategoryRepository;
            AccountManager = accountManager;
            Localizer = localizer;
        }

        # endregion

        # region GetListAsync.

        [Authorize("GeneralLedger.Payables")]
        public async Task<ResultDto<PagedResultDto<PayableDto>>> GetListAsync(PayableGetListDto input)
        {
            var queryable = await PayableRepository.WithDetailsAsync();
            if (input.From.HasValue)
            {
                var from = DateTime.SpecifyKind(input.From.Value.Date, DateTimeKind.Utc);
                queryable = queryable.Where(x => x.PayableDate >= from);
            }
            if (input.To.HasValue)
            {
                // The To bound is exclusive at the next midnight so the whole day is included; To
                // at 15:00 on a day gives an upper limit of 00:00 on the following day.
                var to = DateTime.SpecifyKind(input.To.Value.Date.AddDays(1), DateTimeKind.Utc);
                queryable = queryable.Where(x => x.PayableDate < to);
            }
            if (input.Status.HasValue) queryable = queryable.Where(x => x.Status == input.Status.Value);
            if (input.SupplierId.HasValue) queryable = queryable.Where(x => x.SupplierId == input.SupplierId.Value);
            if (input.CategoryId.HasValue) queryable = queryable.Where(x => x.CategoryId == input.CategoryId.Value);
            if (!string.IsNullOrWhiteSpace(input.Search))
                queryable = queryable.Where(x => x.SupplierName.Contains(input.Search) || (x.Memo != null && x.Memo.Contains(input.Search)));

            // Counted after filtering but before sorting and paging, so total reflects all
            // matches, not the page.
            var total = await AsyncExecuter.CountAsync(queryable);
            // Only these three keys are recognised; any other value, including null, orders by
            // newest created first.
            if (input.Sorting == "DUE_DATE") queryable = queryable.OrderBy(x => x.DueDate);
            else if (input.Sorting == "PAYABLE_DATE_DESC") queryable = queryable.OrderByDescending(x => x.PayableDate);
            else if (input.Sorting == "PAYABLE_DATE") queryable = queryable.OrderBy(x => x.PayableDate);
            else queryable = queryable.OrderByDescending(x => x.CreationTime);
            // Paging is applied only for positive values, so a MaxResultCount of 0 returns every
            // remaining row.
            if (input.SkipCount > 0) queryable = queryable.Skip(input.SkipCount);
            if (input.MaxResultCount > 0) queryable = queryable.Take(input.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(queryable);
            var items = await EnrichAsync(entities);
            return Result.Ok(new PagedResultDto<PayableDto>(total, items)).ToResultDto();
        }

        # endregion

        # region GetAsync.

        [Authorize("GeneralLedger.Payables")]
        public async Task<ResultDto<PayableDto>> GetAsync(Guid id)
        {
            var entity = await PayableRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (entity == null) return Result.Fail<PayableDto>(Localizer["PayableNotFound"]).ToResultDto();
            // EnrichAsync returns one DTO per entity in input order, so index 0 is this payable.
            var dtos = await EnrichAsync(new List<PayableEntity> { entity });
            return Result.Ok(dtos[0]).ToResultDto();
        }

        # endregion

        # region SettleAsync.

        /// <summary>
        /// The ambient unit of work is disabled so this method owns a new transactional one. A
        /// failed Result or an exception rolls back the journal legs and the payable update
        /// together, and only success commits.
        /// </summary>
        [Authorize("GeneralLedger.Payables.Settle")]
        [UnitOfWork(IsDisabled = true)]
        public async Task<ResultDto<PayableDto>> SettleAsync(Guid id, SettlePayableDto input)
        {
            using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
            try
            {
                var result = await SettleInternalAsync(id, input);
                if (result.IsFailed) await uow.RollbackAsync();
                else await uow.CompleteAsync();
                return result;
            }
            catch
            {
                await uow.RollbackAsync();
                throw;
            }
        }

        private async Task<ResultDto<PayableDto>> SettleInternalAsync(Guid id, SettlePayableDto input)
        {
            // Checks run in this order before anything is written: positive amount, the payable
            // exists and is not Settled, the rounded amount is within Outstanding, and both
            // account roots resolve.
            if (input.Amount <= 0) return Result.Fail<PayableDto>(Localizer["PayableSettlementMustBePositive"]).ToResultDto();

            var payable = await PayableRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (payable == null) return Result.Fail<PayableDto>(Localizer["PayableNotFound"]).ToResultDto();
            if (payable.Status == PayableStatusEnum.Settled) return Result.Fail<PayableDto>(Localizer["PayableAlreadySettled"]).ToResultDto();

            // Rounded to 5 places before the comparison; with 100 outstanding, 100.000004 rounds
            // to 100.00000 and is accepted.
            var amount = Math.Round(input.Amount, 5);
            if (amount > payable.Outstanding) return Result.Fail<PayableDto>(Localizer["PayableSettlementExceedsOutstanding"]).ToResultDto();

            var tradePayablesRoot = await AccountManager.GetParentAccountByIdentifierAsync("TradePayables");
            if (tradePayablesRoot.IsFailed || tradePayablesRoot.Value == null)
                return Result.Fail<PayableDto>(Localizer["TradePayablesRootNotFound"]).ToResultDto();

            var cashBankResult = await ResolveCashBankChildAsync(input.CashBankAccountId);
            if (cashBankResult.IsFailed) return Result.Fail<PayableDto>(cashBankResult.Errors).ToResultDto();

            var settlementDate = DateTime.SpecifyKind(input.SettlementDate, DateTimeKind.Utc);
            // The payable id plus a fresh GUID makes the reference unique per settlement, while
            // every settlement of one payable shares its prefix. Both legs carry the same
            // reference.
            var referenceId = $"PAYABLE-SETTLE-{id:N}-{Guid.NewGuid():N}";
            var notes = string.IsNullOrWhiteSpace(input.Notes)
                ? Localizer["PayableSettlementNotes", payable.SupplierName ?? string.Empty]
                : input.Notes;

            // Balanced pair: the trade payables root is debited and the cash or bank account is
            // credited by the same amount.
            var journals = new List<CreateJournalDto>
            {
                NewLeg(tradePayablesRoot.Value.Id, amount, null, settlementDate, referenceId, notes),
                NewLeg(cashBankResult.Value, null, amount, settlementDate, referenceId, notes),
            };
            journals.ForEach(x => { x.BranchId = payable.BranchId; x.UseHeadOfficeBranch = true; });
            // Only the payables leg carries the supplier as party, and only when a non-empty
            // supplier id exists.
            if (payable.SupplierId.HasValue && payable.SupplierId.Value != Guid.Empty)
            {
                journals[0].PartyType = JournalPartyType.Supplier;
                journals[0].PartyId = payable.SupplierId;
            }

            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed) return Result.Fail<PayableDto>(journalResult.Errors).ToResultDto();

            // The payable is updated only after the journals succeed. autoSave flushes inside the
            // transaction, so the change commits or rolls back with the legs.
            payable.RecordSettlement(amount);
            await PayableRepository.UpdateAsync(payable, autoSave: true);

            var dtos = await EnrichAsync(new List<PayableEntity> { payable });
            return Result.Ok(dtos[0]).ToResultDto();
        }

        /// <summary>
        /// Rejects an empty id, a missing CashBankAccount root or account, and any account whose
        /// ParentId is not the root itself. Only direct children qualify, not deeper descendants.
        /// </summary>
        private async Task<Result<Guid>> ResolveCashBankChildAsync(Guid cashBankAccountId)
        {
            if (cashBankAccountId == Guid.Empty) return Result.Fail<Guid>(Localizer["CashBankAccountRequired"]);

            var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (cashBankRoot.IsFailed || cashBankRoot.Value == null) return Result.Fail<Guid>(Localizer["CashBankRootNotFound"]);

            var accountResult = await AccountManager.GetAsync(cashBankAccountId);
            if (accountResult.IsFailed || accountResult.Value == null) return Result.Fail<Guid>(Localizer["CashBankAccountNotFound"]);
            if (accountResult.Value.ParentId != cashBankRoot.Value.Id) return Result.Fail<Guid>(Localizer["CashBankAccountNotChild"]);

            return Result.Ok(accountResult.Value.Id);
        }

        # endregion

        # region Mapping.

        /// <summary>
        /// Loads names for the distinct category ids in one query and skips the query when no
        /// category is set. A payable whose category is unset or not found gets a null name.
        /// </summary>
        private async Task<List<PayableDto>> EnrichAsync(List<PayableEntity> entities)
        {
            if (entities.Count == 0) return new List<PayableDto>();

            var categoryIds = entities.Where(x => x.CategoryId.HasValue).Select(x => x.CategoryId!.Value).Distinct().ToList();
            var nameById = categoryIds.Count > 0
                ? (await ExpenseCategoryRepository.GetListAsync(x => categoryIds.Contains(x.Id))).ToDictionary(x => x.Id, x => x.Name)
                : new Dictionary<Guid, string>();

            return entities.Select(x => x.ToPayableDto(x.CategoryId.HasValue && nameById.TryGetValue(x.CategoryId.Value, out var name) ? name : null)).ToList();
        }

        # endregion

        # region Leg.

        /// <summary>
        /// Each leg carries one side, debit or credit, with the other null. Every leg is created as
        /// a posted payable-settlement entry.
        /// </summary>
        private static CreateJournalDto NewLeg(Guid accountId, decimal? debit, decimal? credit, DateTime requestDate, string referenceId, string notes) => new()
        {
            AccountId = accountId,
            RequestDate = requestDate,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = 0,
            TransactionType = TransactionTypeEnum.DefaultTransaction,
            EntryType = EntryTypeEnum.PayableSettlement,
            Status = JournalStatusEnum.Posted,
        };

        # endregion
    }

    # endregion
}
