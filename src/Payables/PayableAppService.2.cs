/*
 * Lists, fetches and settles payables. List reads filter, count and page a query, then pass the
 * page through EnrichAsync, which attaches expense category names. SettleAsync opens a fresh
 * transactional unit of work and delegates to SettleInternalAsync. That method checks the amount
 * and status, resolves the trade-payables account and a cash/bank child account, posts the journal
 * through JournalAppService, then records the settlement on the payable and saves it. Failed
 * results and exceptions both roll the transaction back.
 */
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Expense;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Payables;

/// <summary>
/// Reads / settles trade-payable liabilities.
///
/// <para>
/// Settling a payable runs in its own unit of work. In one transaction it:
/// </para>
/// <list type="number">
/// <item>posts a 2-leg settlement journal via <see cref="JournalAppService.CreateAsync"/> —
///       DR the Trade Payables account, CR the chosen Cash &amp; Bank child (the account FROM which
///       the payment goes) — keyed <c>PAYABLE-SETTLE</c>;</item>
/// <item>records the settled amount on the payable.</item>
/// </list>
/// </summary>
public class PayableAppService(
    IRepository<PayableEntity, Guid> payableRepository,
    IRepository<ExpenseCategoryEntity, Guid> expenseCategoryRepository,
    AccountManager accountManager,
    IStringLocalizer<GeneralLedgerResource> localizer) : GeneralLedgerAppService, IPayableAppService
{
    private readonly IRepository<PayableEntity, Guid> PayableRepository = payableRepository;
    private readonly IRepository<ExpenseCategoryEntity, Guid> ExpenseCategoryRepository = expenseCategoryRepository;
    private readonly AccountManager AccountManager = accountManager;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer = localizer;

    [Authorize("GeneralLedger.Payables")]
    public async Task<ResultDto<PagedResultDto<PayableDto>>> GetListAsync(PayableGetListDto input)
    {
        // Only non-deleted rows are listed; each optional filter below narrows this same query, so
        // the filters combine with AND.
        var query = (await PayableRepository.GetQueryableAsync()).Where(x => !x.IsDeleted);

        if (input.SupplierId.HasValue)
            query = query.Where(x => x.SupplierId == input.SupplierId.Value);

        if (input.Status.HasValue)
            query = query.Where(x => x.Status == input.Status.Value);

        if (input.CategoryId.HasValue)
            query = query.Where(x => x.CategoryId == input.CategoryId.Value);

        // ToUniversalTime treats an Unspecified-kind date as local time before comparing it with
        // the stored PayableDate.
        if (input.FromDate.HasValue)
            query = query.Where(x => x.PayableDate >= input.FromDate.Value.ToUniversalTime());

        if (input.ToDate.HasValue)
            query = query.Where(x => x.PayableDate <= input.ToDate.Value.ToUniversalTime());

        // Counted before sorting and paging, so TotalCount covers every filtered row, not just
        // this page.
        var totalCount = await AsyncExecuter.CountAsync(query);

        // With no sorting given, the newest PayableDate comes first.
        var sortField = string.IsNullOrWhiteSpace(input.Sorting) ? "PayableDate desc" : input.Sorting;
        // Page is 1-based: page 3 with PageSize 20 skips 40 rows and takes the next 20.
        var skip = (input.Page - 1) * input.PageSize;

        var entities = await AsyncExecuter.ToListAsync(
            query.OrderBy(sortField).Skip(skip).Take(input.PageSize));

        return new PagedResultDto<PayableDto>
        {
            TotalCount = totalCount,
            Items = await EnrichAsync(entities)
        }.ToResultDto();
    }

    [Authorize("GeneralLedger.Payables")]
    public async Task<ResultDto<PayableDto>> GetAsync(Guid id)
    {
        var entity = await PayableRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity is null)
            return Result.Fail<PayableDto>(Localizer["PayableNotFound"]).ToResultDto();

        // Wraps the entity in a one-item list so it gets its category name by the same lookup that
        // list items use.
        var dtos = await EnrichAsync([entity]);
        return Result.Ok(dtos.First()).ToResultDto();
    }

    [Authorize("GeneralLedger.Payables.Settle")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<PayableDto>> SettleAsync(Guid id, SettlePayableDto input)
    {
        // The automatic unit of work is disabled on this method so this one can start with
        // requiresNew, which gives the settlement its own transaction apart from any caller's.
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        try
        {
            var result = await SettleInternalAsync(id, input);
            if (result.IsFailed)
            {
                // A failure comes back as a result, not an exception, so the transaction must be
                // rolled back explicitly instead of completed.
                await uow.RollbackAsync();
                return result;
            }

            await uow.CompleteAsync();
            return result;
        }
        catch
        {
            // Exceptions also roll back, then are rethrown unchanged.
            await uow.RollbackAsync();
            throw;
        }
    }

    private async Task<ResultDto<PayableDto>> SettleInternalAsync(Guid id, SettlePayableDto input)
    {
        // Checked on the raw input, before rounding.
        if (input.Amount <= 0)
        {
            return Result.Fail<PayableDto>(Localizer["PayableSettlementMustBePositive"])
                .ToResultDto();
        }

        var payable = await PayableRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (payable is null)
            return Result.Fail<PayableDto>(Localizer["PayableNotFound"]).ToResultDto();

        if (payable.Status == PayableStatusEnum.Paid)
            return Result.Fail<PayableDto>(Localizer["PayableAlreadySettled"]).ToResultDto();

        // Match the 5-decimal scale.
        var amount = Math.Round(input.Amount, 5);
        // Compared after rounding: with 100 outstanding, an input of 100.000001 rounds to
        // 100.00000 and is accepted, while 100.00001 is rejected.
        if (amount > payable.Outstanding)
        {
            return Result.Fail<PayableDto>(Localizer["PayableSettlementExceedsOutstanding"])
                .ToResultDto();
        }

        // Resolve the Trade Payables account by its identifier.
        var tradePayablesRoot = await AccountManager.GetParentAccountByIdentifierAsync("TradePayables");
        // A failed lookup and a successful lookup that returns null are both treated as not found.
        if (tradePayablesRoot.IsFailed || tradePayablesRoot.Value is null)
            return Result.Fail<PayableDto>(Localizer["TradePayablesRootNotFound"]).ToResultDto();

        // Resolve the cash/bank account the payment comes out of — must be a CASH_BANK-backbone child.
        var cashBankResult = await ResolveCashBankChildAsync(input.CashBankAccountId);
        if (cashBankResult.IsFailed) return Result.Fail<PayableDto>(cashBankResult.Errors).ToResultDto();

        // Relabels the incoming date's Kind as UTC without shifting its clock value.
        var settlementDate = DateTime.SpecifyKind(input.SettlementDate, DateTimeKind.Utc);
        // Both legs share this reference. The N format writes each GUID as 32 hex digits with no
        // hyphens, and the fresh GUID keeps repeated settlements of the same payable distinct.
        var referenceId = $"PAYABLE-SETTLE-{id:N}-{Guid.NewGuid():N}";
        var notes = string.IsNullOrWhiteSpace(input.Notes)
            ? Localizer["PayableSettlementNotes", payable.SupplierName ?? string.Empty]
            : input.Notes;

        // 2-leg settlement journal: DR Trade Payables, CR Cash & Bank child.
        var journals = new List<CreateJournalDto>
        {
            NewLeg(tradePayablesRoot.Value.Id, debit: amount, credit: null,
                settlementDate, referenceId, notes),
            NewLeg(cashBankResult.Value, debit: null, credit: amount,
                settlementDate, referenceId, notes),
        };

        // Resolved lazily at call time, so the journal service is only obtained once a settlement
        // gets this far.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        // The journal is posted before the payable changes; if posting fails, the payable is not
        // touched and SettleAsync rolls back.
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed) return Result.Fail<PayableDto>(journalResult.Errors).ToResultDto();

        // Reduce the payable.
        payable.RecordSettlement(amount);
        // autoSave flushes inside the open transaction, and the change is committed only when
        // SettleAsync completes the unit of work.
        await PayableRepository.UpdateAsync(payable, autoSave: true);

        var dtos = await EnrichAsync([payable]);
        return Result.Ok(dtos.First()).ToResultDto();
    }

    /// <summary>
    /// Settlement source must be a CASH_BANK-backbone child — its parent must be the Cash/Bank root.
    /// </summary>
    private async Task<Result<Guid>> ResolveCashBankChildAsync(Guid cashBankAccountId)
    {
        // Guid.Empty is rejected before any lookup.
        if (cashBankAccountId == Guid.Empty)
            return Result.Fail<Guid>(Localizer["CashBankAccountRequired"]);

        var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (cashBankRoot.IsFailed || cashBankRoot.Value is null)
            return Result.Fail<Guid>(Localizer["CashBankRootNotFound"]);

        var accountResult = await AccountManager.GetAsync(cashBankAccountId);
        if (accountResult.IsFailed || accountResult.Value is null)
            return Result.Fail<Guid>(Localizer["CashBankAccountNotFound"]);

        // Only direct children of the Cash/Bank root qualify; an account nested one level deeper
        // fails this check.
        if (accountResult.Value.ParentId != cashBankRoot.Value.Id)
            return Result.Fail<Guid>(Localizer["CashBankAccountNotChild"]);

        return Result.Ok(accountResult.Value.Id);
    }

    /// <summary>
    /// Single batched category name lookup — one query regardless of page size.
    /// </summary>
    private async Task<List<PayableDto>> EnrichAsync(List<PayableEntity> entities)
    {
        // An empty list returns at once without querying categories.
        if (entities.Count == 0) return [];

        var categoryIds = entities
            .Where(x => x.CategoryId.HasValue)
            .Select(x => x.CategoryId!.Value)
            .Distinct()
            .ToList();

        // The category query is skipped when no payable in the batch has a category.
        var nameById = categoryIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await ExpenseCategoryRepository.GetListAsync(x => categoryIds.Contains(x.Id)))
                .ToDictionary(x => x.Id, x => x.Name);

        // A category id with no matching category row gives a null CategoryName.
        return entities
            .Select(x => x.ToPayableDto(
                x.CategoryId.HasValue && nameById.TryGetValue(x.CategoryId.Value, out var name) ? name : null))
            .ToList();
    }

    /// <summary>
    /// Callers put the amount on one side and null on the other. Every leg is stamped as a posted
    /// voucher entry with exchange rate 0.
    /// </summary>
    private static CreateJournalDto NewLeg(
        Guid accountId, decimal? debit, decimal? credit,
        DateTime requestDate, string referenceId, string notes) => new()
    {
        AccountId = accountId,
        RequestDate = requestDate,
        Debit = debit,
        Credit = credit,
        Notes = notes,
        ReferenceId = referenceId,
        ExchangeRate = 0,
        TransactionType = TransactionTypeEnum.Voucher,
        EntryType = EntryTypeEnum.AutomaticVendorPayableConfirmation,
        Status = JournalStatusEnum.Posted
    };
}
