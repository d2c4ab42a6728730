using FluentResults;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Args.FixedAssets;
using RenneVel.GeneralLedger.Account;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Microsoft.EntityFrameworkCore;

namespace RenneVel.GeneralLedger.FixedAssets;

public class FixedAssetDepreciationAppService : GeneralLedgerAppService, IFixedAssetDepreciationAppService
{
    private readonly IRepository<FixedAssetEntity, Guid> FixedAssetRepository;
    private readonly IRepository<FixedAssetDepreciationEntity, Guid> DepreciationRepository;
    private readonly AccountManager AccountManager;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public FixedAssetDepreciationAppService(IRepository<FixedAssetEntity, Guid> fixedAssetRepository,
        IRepository<FixedAssetDepreciationEntity, Guid> depreciationRepository,
        AccountManager accountManager,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        this.FixedAssetRepository = fixedAssetRepository;
        this.DepreciationRepository = depreciationRepository;
        this.AccountManager = accountManager;
        this.Localizer = localizer;
    }

    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<ResultDto<PagedResultDto<FixedAssetDepreciationDto>>> GetListAsync(FixedAssetDepreciationGetListDto input)
    {
        IQueryable<FixedAssetDepreciationEntity> queryAble = await DepreciationRepository.GetQueryableAsync();

        if (input.Filter != null)
        {
            if (input.Filter.FixedAssetId.HasValue)
                queryAble = queryAble.Where(t => t.FixedAssetId == input.Filter.FixedAssetId.Value);
            if (input.Filter.Year.HasValue)
                queryAble = queryAble.Where(t => t.Year == input.Filter.Year.Value);
            if (input.Filter.Month.HasValue)
                queryAble = queryAble.Where(t => t.Month == input.Filter.Month.Value);
            if (input.Filter.PostedFrom.HasValue)
                queryAble = queryAble.Where(t => t.PostedDate >= input.Filter.PostedFrom.Value);
            if (input.Filter.PostedTo.HasValue)
                queryAble = queryAble.Where(t => t.PostedDate <= input.Filter.PostedTo.Value);
        }

        queryAble = queryAble.OrderByDescending(t => t.PostedDate);

        var totalCount = await AsyncExecuter.CountAsync(queryAble);

        queryAble = queryAble.Skip(Math.Max(0, (input.Filter?.Page -1 ?? 0 )* (input.Filter?.PageSize ?? 10))).Take(input.Filter?.PageSize ?? 10);

        var entities = await AsyncExecuter.ToListAsync(queryAble);
        return new PagedResultDto<FixedAssetDepreciationDto>(totalCount, entities.Select(x => FixedAssetMapper.ToFixedAssetDepreciationDto(x)).ToList()).ToResultDto();
    }

    /// <summary>
    /// Runs the depreciation job: for every <see cref="FixedAssetStatusEnum.Active"/>
    /// asset, posts a journal for every whole period that has elapsed since the
    /// asset's acquisition date up to but NOT including the current month. The
    /// current in-progress month is left untouched so this is safe to run more than
    /// once per month (idempotent on Year/Month per asset). Per-period transactional
    /// semantics: a single failed period does not block sibling assets.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets.Edit")]
    [UnitOfWork(isTransactional: false)]
    public async Task<ResultDto<RunDepreciationResultDto>> RunDueDepreciationAsync(DateTime? asOf = null)
    {
        var asOfUtc = NotLaterThanNow(DateTime.SpecifyKind(asOf ?? DateTime.UtcNow, DateTimeKind.Utc));

        var rootsResult = await ResolveDepreciationRootsAsync();
        if (rootsResult.IsFailed)
            return Result.Fail<RunDepreciationResultDto>(rootsResult.Errors).ToResultDto();

        var (expenseRootId, accumDepRootId) = rootsResult.Value;

        List<FixedAssetEntity> assets;
        using (var readUow = UnitOfWorkManager.Begin(requiresNew: true))
        {
            assets = await FixedAssetRepository.GetListAsync(x => x.Status == FixedAssetStatusEnum.Active);
            await readUow.CompleteAsync();
        }

        var summary = new RunDepreciationResultDto
        {
            AsOf = asOfUtc,
            AssetsProcessed = assets.Count
        };

        foreach (var asset in assets)
        {
            var (periodsPosted, amountPosted, errors) = await PostDuePeriodsForAssetAsync(
                asset.Id, asset.AcquisitionDate, asOfUtc, expenseRootId, accumDepRootId);
            summary.PeriodsPosted += periodsPosted;
            summary.TotalAmountPosted += amountPosted;
            if (errors.Count > 0)
                summary.AssetsFailed++;
        }

        return Result.Ok(summary).ToResultDto();
    }

    /// <summary>
    /// Per-asset variant of <see cref="RunDueDepreciationAsync"/>.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets.Edit")]
    [UnitOfWork(isTransactional: false)]
    public async Task<Result> RunDueForAssetAsync(Guid fixedAssetId, DateTime asOf)
    {
        var asOfUtc = NotLaterThanNow(DateTime.SpecifyKind(asOf, DateTimeKind.Utc));

        var rootsResult = await ResolveDepreciationRootsAsync();
        if (rootsResult.IsFailed)
            return Result.Fail(rootsResult.Errors);

        var (expenseRootId, accumDepRootId) = rootsResult.Value;

        FixedAssetEntity? asset;
        using (var readUow = UnitOfWorkManager.Begin(requiresNew: true))
        {
            asset = await FixedAssetRepository.FirstOrDefaultAsync(x => x.Id == fixedAssetId);
            await readUow.CompleteAsync();
        }
        if (asset == null)
            return Result.Fail(Localizer["FixedAssetNotFound"]);
        if (asset.Status != FixedAssetStatusEnum.Active)
            return Result.Ok();

        var (_, _, errors) = await PostDuePeriodsForAssetAsync(asset.Id, asset.AcquisitionDate, asOfUtc, expenseRootId, accumDepRootId);
        return errors.Count > 0 ? Result.Fail(errors) : Result.Ok();
    }

    /// <summary>
    /// Resolves the two GL roots the depreciation job posts against:
    /// ExpenseAccount (debit) and AccumulatedDepreciation (credit). Both
    /// roots must exist; if either is missing, the entire run aborts so we never
    /// post half of a depreciation pair.
    /// </summary>
    private async Task<Result<(Guid ExpenseRootId, Guid AccumDepRootId)>> ResolveDepreciationRootsAsync()
    {
        var expenseRoot = await AccountManager.GetParentAccountByIdentifierAsync("ExpenseAccount");
        if (expenseRoot.IsFailed || expenseRoot.Value == null)
            return Result.Fail<(Guid, Guid)>(Localizer["ExpenseAccountRootNotFound"]);

        var accumDepRoot = await AccountManager.GetParentAccountByIdentifierAsync("AccumulatedDepreciation");
        if (accumDepRoot.IsFailed || accumDepRoot.Value == null)
            return Result.Fail<(Guid, Guid)>(Localizer["AccumulatedDepreciationRootNotFound"]);

        return Result.Ok((expenseRoot.Value.Id, accumDepRoot.Value.Id));
    }

    /// <summary>
    /// Core per-asset loop. Walks every whole period between the asset's first
    /// depreciable month (acquisition + 1) and the most recently completed month
    /// (asOf - 1), posting one journal pair + one schedule row per unposted
    /// period. Stops early when the asset reaches its salvage floor, is no longer
    /// active, or the journal post fails. A month that fails on a database
    /// conflict does not abort subsequent months.
    /// </summary>
    private async Task<(int PeriodsPosted, decimal AmountPosted, List<IError> Errors)> PostDuePeriodsForAssetAsync(
        Guid assetId,
        DateTime acquisitionDate,
        DateTime asOf,
        Guid expenseRootId,
        Guid accumDepRootId)
    {
        int periodsPosted = 0;
        decimal amountPosted = 0m;
        var errors = new List<IError>();

        var firstPeriod = FirstDayOfMonthUtc(acquisitionDate).AddMonths(1);
        var lastPeriod = FirstDayOfMonthUtc(asOf).AddMonths(-1);
        var period = firstPeriod;

        while (period <= lastPeriod)
        {
            var year = period.Year;
            var month = period.Month;

            var exists = await DepreciationRepository.AnyAsync(x =>
                x.FixedAssetId == assetId && x.Year == year && x.Month == month);
            if (exists) { period = period.AddMonths(1); continue; }

            bool stop = false;
            using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
            {
                try
                {
                    var asset = await FixedAssetRepository.GetAsync(assetId);
                    if (asset.Status != FixedAssetStatusEnum.Active) { await uow.CompleteAsync(); stop = true; }
                    else
                    {
                    // Re-check inside the UoW to avoid a race with another instance
                    // of this job that might have posted between list and post.
                    var raceCheck = await DepreciationRepository.AnyAsync(x =>
                        x.FixedAssetId == assetId && x.Year == year && x.Month == month);
                    if (raceCheck) { await uow.CompleteAsync(); }
                    else
                    {
                        decimal amount = asset.NextDepreciationAmount();
                        if (amount <= 0m)
                        {
                            asset.RecordDepreciation(0m);
                            await FixedAssetRepository.UpdateAsync(asset, autoSave: true);
                            await uow.CompleteAsync();
                            stop = true;
                        }
                        else
                        {
                            var referenceId = BuildDepreciationReferenceId(assetId, year, month);
                            var notes = Localizer["FixedAssetDepreciationNotes", asset.Code, $"{year:D4}-{month:D2}"].Value;

                            var journals = BuildDepreciationJournalPair(
                                expenseRootId, accumDepRootId, amount, period, referenceId, notes);

                            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
                            var journalResult = await journalAppService.CreateAsync(journals);
                            if (journalResult.IsFailed)
                            {
                                await uow.RollbackAsync();
                                errors.AddRange(journalResult.Errors);
                                stop = true;
                            }
                            else
                            {
                                var debitJournalId = PickDebitJournalId(journalResult.Value!, expenseRootId);

                                var depreciation = FixedAssetDepreciationEntity.Create(
                                    new CreateFixedAssetDepreciationArgs
                                    {
                                        Id = GuidGenerator.Create(),
                                        FixedAssetId = assetId,
                                        Year = year,
                                        Month = month,
                                        PeriodDate = period,
                                        Amount = amount,
                                        JournalId = debitJournalId,
                                        PostedDate = DateTime.UtcNow
                                    });
                                await DepreciationRepository.InsertAsync(depreciation, autoSave: true);

                                asset.RecordDepreciation(amount);
                                await FixedAssetRepository.UpdateAsync(asset, autoSave: true);

                                await uow.CompleteAsync();
                                periodsPosted++;
                                amountPosted += amount;
                            }
                            }
                        }
                    }
                }
                catch (DbUpdateException)
                {
                    await uow.RollbackAsync();
                }
                catch (AbpDbConcurrencyException)
                {
                    await uow.RollbackAsync();
                }
                if (stop) break;
            }
            period = period.AddMonths(1);
        }

        return (periodsPosted, amountPosted, errors);
    }

    /// <summary>
    /// Floors a <see cref="DateTime"/> to the first instant of its month in UTC.
    /// Used by the depreciation loop so the day-of-month of acquisition does not
    /// drift the schedule forward by one period when stepping monthly.
    /// </summary>
    private static DateTime FirstDayOfMonthUtc(DateTime dt) =>
        new(dt.Year, dt.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Caps a run date at the current UTC time so that only months that have
    /// actually completed are depreciated.
    /// </summary>
    private static DateTime NotLaterThanNow(DateTime asOfUtc)
    {
        var now = DateTime.UtcNow;
        return asOfUtc > now ? now : asOfUtc;
    }

    /// <summary>
    /// Builds the deterministic <c>ReferenceId</c> written to the journal pair
    /// for an asset's monthly depreciation. Operators can spot depreciation
    /// entries in the GL by their <c>FA-DEP-</c> prefix.
    /// </summary>
    private static string BuildDepreciationReferenceId(Guid assetId, int year, int month) =>
        $"FA-DEP-{assetId:N}-{year:D4}{month:D2}";

    /// <summary>
    /// Produces the canonical two-legged depreciation journal set that
    /// <see cref="JournalAppService.CreateAsync"/> expects: a Debit on the
    /// Expense account and a Credit on the Accumulated Depreciation account for
    /// the same amount, sharing one <c>ReferenceId</c> and entry type
    /// <see cref="EntryTypeEnum.AdjustLiability"/>.
    /// </summary>
    private static List<CreateJournalDto> BuildDepreciationJournalPair(
        Guid expenseAccountId,
        Guid accumulatedDepreciationAccountId,
        decimal amount,
        DateTime requestDate,
        string referenceId,
        string notes) =>
        new()
        {
            new CreateJournalDto
            {
                AccountId = expenseAccountId,
                RequestDate = requestDate,
                Debit = amount,
                Credit = null,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.Account,
                EntryType = EntryTypeEnum.AdjustLiability,
                Status = JournalStatusEnum.Draft
            },
            new CreateJournalDto
            {
                AccountId = accumulatedDepreciationAccountId,
                RequestDate = requestDate,
                Debit = null,
                Credit = amount,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.Account,
                EntryType = EntryTypeEnum.AdjustLiability,
                Status = JournalStatusEnum.Draft
            }
        };

    /// <summary>
    /// Returns the Id of the journal that should be linked to the
    /// <see cref="FixedAssetDepreciationEntity"/> row for reporting rollups.
    /// Prefers the Debit leg pointing at the expense account; otherwise falls
    /// back to the first created journal that carries a positive debit, or
    /// <see cref="Guid.Empty"/> when there is none.
    /// </summary>
    private static Guid PickDebitJournalId(List<JournalDto> created, Guid debitAccountId)
    {
        var byRole = created.FirstOrDefault(j => j.AccountId == debitAccountId && j.Debit > 0m);
        if (byRole != null) return byRole.Id;

        var anyDebit = created.FirstOrDefault(j => j.Debit > 0m);
        return anyDebit?.Id ?? Guid.Empty;
    }
}
