/*
 * Lists recorded fixed-asset depreciation postings and posts any missing monthly depreciation up
 * to the last completed month. Both run methods first resolve fallback root accounts and load
 * assets in a separate unit of work that is completed straight away. They then pass each asset to
 * PostDuePeriodsForAssetAsync. That method walks month by month from the asset's first
 * depreciation period, committing each month in its own transactional unit of work. Each commit
 * holds a debit/credit journal pair, a depreciation record and the updated asset. Category
 * accounts replace the root accounts when present, and declining-balance assets are never posted.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.FixedAssets;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// Application service exposing the listing and the two run entry points; the read-only helpers at
/// the bottom are static and carry no state.
/// </summary>
public class FixedAssetDepreciationAppService : GeneralLedgerAppService, IFixedAssetDepreciationAppService
{
    private readonly IRepository<FixedAssetEntity, Guid> FixedAssetRepository;
    private readonly IRepository<FixedAssetDepreciationEntity, Guid> DepreciationRepository;
    private readonly IRepository<FixedAssetCategoryEntity, Guid> CategoryRepository;
    /// <summary>
    /// Used only to look up the two root accounts that serve as fallbacks when a category supplies
    /// no account.
    /// </summary>
    private readonly AccountManager AccountManager;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public FixedAssetDepreciationAppService(
        IRepository<FixedAssetEntity, Guid> fixedAssetRepository,
        IRepository<FixedAssetDepreciationEntity, Guid> depreciationRepository,
        IRepository<FixedAssetCategoryEntity, Guid> categoryRepository,
        AccountManager accountManager,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        FixedAssetRepository = fixedAssetRepository;
        DepreciationRepository = depreciationRepository;
        CategoryRepository = categoryRepository;
        AccountManager = accountManager;
        Localizer = localizer;
    }

    /// <summary>
    /// Counts the filtered query before paging, so the total reflects every matching posting rather
    /// than the size of the returned page.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<ResultDto<PagedResultDto<FixedAssetDepreciationDto>>> GetListAsync(
        FixedAssetDepreciationGetListDto input)
    {
        var queryable = await DepreciationRepository.GetQueryableAsync();
        queryable = ApplyQueryFilter(queryable, input);

        var totalCount = await AsyncExecuter.CountAsync(queryable);

        // Sorting falls back to newest postings first when the caller gives none.
        var items = await AsyncExecuter.ToListAsync(
            queryable
                .OrderBy(NormalizeSorting(input.Sorting))
                .PageBy(input));

        var dtos = items
            .Select(FixedAssetMapper.ToFixedAssetDepreciationDto)
            .ToList();

        return Result.Ok(new PagedResultDto<FixedAssetDepreciationDto>(totalCount, dtos)).ToResultDto();
    }

    /// <summary>
    /// Runs every active asset and returns counters; a failure on one asset is logged and counted,
    /// and the loop continues with the next asset.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets.Edit")]
    [UnitOfWork(isTransactional: false)] // holds the reads; each period commits in its own unit of work
    public async Task<ResultDto<RunDepreciationResultDto>> RunDueDepreciationAsync(DateTime? asOf = null)
    {
        // SpecifyKind relabels the value as UTC without converting it, so a local time passed in
        // is treated as if it were UTC before being capped at now.
        var asOfUtc = NotLaterThanNow(DateTime.SpecifyKind(asOf ?? DateTime.UtcNow, DateTimeKind.Utc));

        var rootsResult = await ResolveDepreciationRootsAsync();
        // Without both root accounts nothing is read or posted and the whole run fails.
        if (rootsResult.IsFailed) return Result.Fail<RunDepreciationResultDto>(rootsResult.Errors).ToResultDto();
        var (expenseRootId, accumDepRootId) = rootsResult.Value;

        List<FixedAssetEntity> assets;
        // The asset list is read and its unit completed before posting; each period later reloads
        // the asset inside its own transaction, so this list is only used for ids, codes and
        // methods.
        using (var readUow = UnitOfWorkManager.Begin(requiresNew: true))
        {
            assets = await FixedAssetRepository.GetListAsync(x => x.Status == FixedAssetStatusEnum.Active);
            await readUow.CompleteAsync();
        }

        // All categories are loaded once and matched in memory per asset instead of querying
        // inside the loop.
        var categories = await CategoryRepository.GetListAsync();

        // AssetsProcessed counts every active asset loaded, including those later skipped or
        // failed.
        var summary = new RunDepreciationResultDto
        {
            AsOf = asOfUtc,
            AssetsProcessed = assets.Count
        };

        foreach (var asset in assets)
        {
            // Declining-balance assets are counted apart from failures and never reach the posting
            // loop.
            if (asset.DepreciationMethod == DepreciationMethodEnum.DecliningBalance)
            {
                Logger.LogWarning(
                    "Depreciation skipped for fixed asset {Code} ({Id}): {Message}",
                    asset.Code, asset.Id, Localizer["FixedAssetDecliningBalanceNotSupported"].Value);
                summary.AssetsSkippedForDecliningBalance++;
                continue;
            }

            // A missing category, or a category with no account set, makes that side of the entry
            // fall back to the matching root account.
            var category = categories.FirstOrDefault(c => c.Id == asset.CategoryId);
            try
            {
                var (periodsPosted, amountPosted, errors) = await PostDuePeriodsForAssetAsync(
                    asset.Id,
                    asset.FirstDepreciationPeriod(),
                    asOfUtc,
                    category?.DepreciationExpenseAccountId ?? expenseRootId,
                    category?.AccumulatedDepreciationAccountId ?? accumDepRootId);

                // Months already committed are counted even when a later month for the same asset
                // stopped with errors.
                summary.PeriodsPosted += periodsPosted;
                summary.TotalAmountPosted += amountPosted;
                if (errors.Count > 0)
                {
                    Logger.LogWarning(
                        "Depreciation stopped for fixed asset {Code} ({Id}): {Message}",
                        asset.Code, asset.Id, string.Join("; ", errors.Select(e => e.Message)));
                    summary.AssetsFailed++;
                }
            }
            catch (UserFriendlyException ex) when (ex.Code == "ErrorCode:GeneralLedger:514")
            {
                // Only exceptions with this one code are absorbed per asset; any other exception
                // ends the whole run, while months committed before it stay posted.
                Logger.LogWarning(
                    "Depreciation skipped for fixed asset {Code} ({Id}): {Message}",
                    asset.Code, asset.Id, ex.Message);
                summary.AssetsFailed++;
            }
        }

        return Result.Ok(summary).ToResultDto();
    }

    /// <summary>
    /// Same posting logic as <see cref="RunDueDepreciationAsync"/>, scoped to one asset and to periods
    /// before the month of <paramref name="asOf"/>.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets.Edit")]
    [UnitOfWork(isTransactional: false)] // holds the reads; each period commits in its own unit of work
    public async Task<Result> RunDueForAssetAsync(Guid fixedAssetId, DateTime asOf)
    {
        // Unlike the bulk run, asOf is required here, but it is capped at now the same way.
        var asOfUtc = NotLaterThanNow(DateTime.SpecifyKind(asOf, DateTimeKind.Utc));

        var rootsResult = await ResolveDepreciationRootsAsync();
        if (rootsResult.IsFailed) return Result.Fail(rootsResult.Errors);
        var (expenseRootId, accumDepRootId) = rootsResult.Value;

        FixedAssetEntity? asset;
        using (var readUow = UnitOfWorkManager.Begin(requiresNew: true))
        {
            asset = await FixedAssetRepository.FirstOrDefaultAsync(x => x.Id == fixedAssetId);
            await readUow.CompleteAsync();
        }

        // A missing asset is the only failure case before posting; an inactive or
        // declining-balance asset returns success with nothing posted.
        if (asset == null) return Result.Fail(Localizer["FixedAssetNotFound"]);
        if (asset.Status != FixedAssetStatusEnum.Active) return Result.Ok();
        if (asset.DepreciationMethod == DepreciationMethodEnum.DecliningBalance) return Result.Ok();

        // A category that cannot be found leaves assetCategory null, so both accounts fall back to
        // the roots.
        var assetCategory = await CategoryRepository.FindAsync(c => c.Id == asset.CategoryId, includeDetails: true);

        var (_, _, errors) = await PostDuePeriodsForAssetAsync(
            asset.Id,
            asset.FirstDepreciationPeriod(),
            asOfUtc,
            assetCategory?.DepreciationExpenseAccountId ?? expenseRootId,
            assetCategory?.AccumulatedDepreciationAccountId ?? accumDepRootId);

        // Posted counts are discarded here; only the journal errors from the stopped month are
        // reported.
        return errors.Count > 0 ? Result.Fail(errors) : Result.Ok();
    }

    /// <summary>
    /// Looks up the expense root first and stops at the first one that fails or returns no account,
    /// so at most one error is reported.
    /// </summary>
    private async Task<Result<(Guid expenseRootId, Guid accumDepRootId)>> ResolveDepreciationRootsAsync()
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
    /// Returns how many months were committed, their total amount, and any journal errors; a
    /// journal failure or a non-positive amount ends the walk early.
    /// </summary>
    private async Task<(int PeriodsPosted, decimal AmountPosted, List<IError> Errors)> PostDuePeriodsForAssetAsync(
        Guid assetId,
        DateTime firstPeriod,
        DateTime asOf,
        Guid expenseAccountId,
        Guid accumDepAccountId)
    {
        var periodsPosted = 0;
        var amountPosted = 0m;
        var errors = new List<IError>();

        // The current month is never posted: an asOf on the 15th of month 6 gives a last period of
        // the 1st of month 5.
        var lastPeriod = FirstDayOfMonthUtc(asOf).AddMonths(-1);

        // If the first period is later than the last period the loop does not run and the result
        // is zero months with no errors.
        var period = firstPeriod;
        while (period <= lastPeriod)
        {
            var year = period.Year;
            var month = period.Month;

            // Cheap check outside any transaction so months already posted are skipped without
            // opening a unit of work.
            if (await DepreciationRepository.AnyAsync(x =>
                    x.FixedAssetId == assetId && x.Year == year && x.Month == month))
            {
                period = period.AddMonths(1);
                continue;
            }

            var stop = false;
            using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
            {
                try
                {
                    // The asset is reloaded inside the transaction so its status and depreciation
                    // state reflect every month committed before this one.
                    var asset = await FixedAssetRepository.GetAsync(assetId);
                    if (asset.Status != FixedAssetStatusEnum.Active)
                    {
                        await uow.CompleteAsync();
                        stop = true;
                    }
                    else if (await DepreciationRepository.AnyAsync(x =>
                                 x.FixedAssetId == assetId && x.Year == year && x.Month == month))
                    {
                        await uow.CompleteAsync();
                    }
                    else
                    {
                        // A zero or negative amount records a zero depreciation on the asset and
                        // ends the walk without writing a journal or depreciation row.
                        var amount = asset.NextDepreciationAmount();
                        if (amount <= 0m)
                        {
                            asset.RecordDepreciation(0m);
                            await FixedAssetRepository.UpdateAsync(asset, autoSave: true);
                            await uow.CompleteAsync();
                            stop = true;
                        }
                        else
                        {
                            // Embeds the asset id without dashes plus year and month; year 7,
                            // month 3 gives a suffix of 000703.
                            var referenceId = BuildDepreciationReferenceId(assetId, year, month);
                            var notes = Localizer["FixedAssetDepreciationNotes", asset.Code, $"{year:D4}-{month:D2}"];

                            var journals = BuildDepreciationJournalPair(
                                expenseAccountId,
                                accumDepAccountId,
                                amount,
                                period,
                                referenceId,
                                notes);

                            // Per-asset BranchId drives the journal branch.
                            journals.ForEach(x => x.BranchId = asset.BranchId);

                            // Resolved per period through the lazy provider, so the journal
                            // creation runs inside this period's unit of work.
                            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
                            var journalResult = await journalAppService.CreateAsync(journals);
                            if (journalResult.IsFailed)
                            {
                                // Rolling back undoes only this month; earlier committed months
                                // stay posted.
                                await uow.RollbackAsync();
                                errors.AddRange(journalResult.Errors);
                                // Subsequent periods would post against the same (now-stale) NBV.
                                stop = true;
                            }
                            else
                            {
                                // The depreciation row stores one journal id, the debit side on
                                // the expense account when found.
                                var debitJournalId = PickDebitJournalId(journalResult.Value, expenseAccountId);

                                var depreciation = FixedAssetDepreciationEntity.Create(new CreateFixedAssetDepreciationArgs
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

                                // Row insert, asset update and commit happen together, and the
                                // counters are raised only after the commit succeeds.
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
                catch (DbUpdateException)
                {
                    // On a database update failure the month is rolled back without adding an
                    // error, stop stays false, and the walk moves to the next month.
                    await uow.RollbackAsync();
                }
                catch (AbpDbConcurrencyException)
                {
                    await uow.RollbackAsync();
                }
            }

            // Stopping keeps later months from being posted against a state that this month did
            // not advance.
            if (stop) break;

            period = period.AddMonths(1);
        }

        return (periodsPosted, amountPosted, errors);
    }

    /// <summary>
    /// Builds midnight on the 1st with UTC kind, dropping the time and day of the input.
    /// </summary>
    private static DateTime FirstDayOfMonthUtc(DateTime dt) => new(dt.Year, dt.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Caps a run date at the current UTC time so that only months that have
    /// actually completed are depreciated.
    /// </summary>
    private static DateTime NotLaterThanNow(DateTime asOfUtc)
    {
        // A future date becomes now, so a future asOf cannot post the months that follow.
        var now = DateTime.UtcNow;
        return asOfUtc > now ? now : asOfUtc;
    }

    /// <summary>
    /// Each filter applies only when its value is present; PostedFrom and PostedTo are both
    /// inclusive bounds.
    /// </summary>
    private static IQueryable<FixedAssetDepreciationEntity> ApplyQueryFilter(
        IQueryable<FixedAssetDepreciationEntity> queryable, FixedAssetDepreciationGetListDto input) => queryable
        .WhereIf(input.FixedAssetId.HasValue, t => t.FixedAssetId == input.FixedAssetId!.Value)
        .WhereIf(input.Year.HasValue, t => t.Year == input.Year!.Value)
        .WhereIf(input.Month.HasValue, t => t.Month == input.Month!.Value)
        .WhereIf(input.PostedFrom.HasValue, t => t.PostedDate >= input.PostedFrom!.Value)
        .WhereIf(input.PostedTo.HasValue, t => t.PostedDate <= input.PostedTo!.Value);

    /// <summary>Newest postings first unless the caller sorts otherwise.</summary>
    private static string NormalizeSorting(string? sorting) =>
        string.IsNullOrWhiteSpace(sorting) ? "PostedDate desc" : sorting;

    /// <summary>
    /// Gives each asset and month a fixed reference shared by both journal lines.
    /// </summary>
    private static string BuildDepreciationReferenceId(Guid assetId, int year, int month) =>
        $"FA-DEP-{assetId:N}-{year:D4}{month:D2}";

    /// <summary>
    /// Builds a balanced pair that debits expense and credits accumulated depreciation for the same
    /// amount, date, notes and reference, both marked approved.
    /// </summary>
    private static List<CreateJournalDto> BuildDepreciationJournalPair(
        Guid expenseAccountId,
        Guid accumulatedDepreciationAccountId,
        decimal amount,
        DateTime requestDate,
        string referenceId,
        string notes)
    {
        return new List<CreateJournalDto>
        {
            new()
            {
                AccountId = expenseAccountId,
                RequestDate = requestDate,
                Debit = amount,
                Credit = null,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.Journal,
                EntryType = EntryTypeEnum.FixedAssetDepreciation,
                Status = JournalStatusEnum.Approved,
                UseHeadOfficeBranch = true
            },
            new()
            {
                AccountId = accumulatedDepreciationAccountId,
                RequestDate = requestDate,
                Debit = null,
                Credit = amount,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0m,
                TransactionType = TransactionTypeEnum.Journal,
                EntryType = EntryTypeEnum.FixedAssetDepreciation,
                Status = JournalStatusEnum.Approved,
                UseHeadOfficeBranch = true
            }
        };
    }

    /// <summary>
    /// Prefers a positive debit on the expense account, then any positive debit, and returns
    /// Guid.Empty when the created list holds no debit.
    /// </summary>
    private static Guid PickDebitJournalId(List<JournalDto> created, Guid debitAccountId)
    {
        var debitRow = created.FirstOrDefault(j => j.AccountId == debitAccountId && j.Debit > 0m);
        if (debitRow != null) return debitRow.Id;
        var anyDebit = created.FirstOrDefault(j => j.Debit > 0m);
        return anyDebit?.Id ?? Guid.Empty;
    }
}
