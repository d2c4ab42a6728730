/*
 * Checks a fixed-asset register uploaded as a spreadsheet and then writes it into the ledger, and
 * also produces a blank template and an export of the current register. Validation and import
 * share one builder: it parses the workbook, checks each row against the ledger, the period lock,
 * known categories, cash accounts and branches, and returns a report together with the rows that
 * passed. Validation only returns that report. Import takes a per-tenant distributed lock,
 * rebuilds the report inside a new transactional unit of work, and writes rows only when the
 * report has no error. Any failing row rolls back the whole unit of work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.FixedAssets;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Masterdata.Branch;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// The fixed-asset register, taken on out of one spreadsheet file.
///
/// A whole register either imports or none of it does, so the upload runs in
/// one transactional unit of work. New purchases go through the regular
/// create path; a take-on is registered as it stands and posts nothing, so
/// the balance checks compare each imported account with the register plus
/// the imported figures.
/// </summary>
public class FixedAssetImportAppService(
    IRepository<FixedAssetEntity, Guid> fixedAssetRepository,
    IRepository<FixedAssetCategoryEntity, Guid> categoryRepository,
    IRepository<FixedAssetDepreciationEntity, Guid> depreciationRepository,
    IRepository<AccountEntity, Guid> accountRepository,
    AccountManager accountManager,
    IAbpDistributedLock distributedLock,
    IBranchAppService branchAppService,
    IStringLocalizer<GeneralLedgerResource> localizer)
    : GeneralLedgerAppService, IFixedAssetImportAppService
{
    private readonly IRepository<FixedAssetEntity, Guid> FixedAssetRepository = fixedAssetRepository;
    private readonly IRepository<FixedAssetCategoryEntity, Guid> CategoryRepository = categoryRepository;
    private readonly IRepository<FixedAssetDepreciationEntity, Guid> DepreciationRepository = depreciationRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository = accountRepository;
    private readonly AccountManager AccountManager = accountManager;
    private readonly IAbpDistributedLock DistributedLock = distributedLock;
    private readonly IBranchAppService BranchAppService = branchAppService;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer = localizer;

    // ---- Validate --------------------------------------------------------

    [Authorize("GeneralLedger.FixedAssets.Import")]
    public async Task<ResultDto<FixedAssetImportReportDto>> ValidateAsync(IRemoteStreamContent file)
    {
        // An absent upload gives null here, which is refused at once. An empty stream is still
        // passed on to the parser.
        var bytes = await ReadAsync(file);
        if (bytes is null)
        {
            return Result.Fail<FixedAssetImportReportDto>(Localizer["FixedAssetImportNoFile"].Value).ToResultDto();
        }

        // Runs the same checks as the import but writes nothing. Row errors still give a
        // successful result whose report has CanImport false; only parse failures fail the call.
        var built = await BuildAsync(bytes);
        return built.IsFailed
            ? Result.Fail<FixedAssetImportReportDto>(built.Errors).ToResultDto()
            : Result.Ok(built.Value.Report).ToResultDto();
    }

    // ---- Import ----------------------------------------------------------

    [Authorize("GeneralLedger.FixedAssets.Import")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<FixedAssetImportReportDto>> ImportAsync(IRemoteStreamContent file)
    {
        // The method's own unit of work is disabled, so the transactional one begun below is the
        // only one, and everything from the rebuild to the last insert commits or rolls back
        // together.
        var bytes = await ReadAsync(file);
        if (bytes is null)
        {
            return Result.Fail<FixedAssetImportReportDto>(Localizer["FixedAssetImportNoFile"].Value).ToResultDto();
        }

        // A second upload while one is in flight is refused rather than
        // queued behind it: the whole point of uploading a register once is
        // that it goes in once, and a queued retry would simply run against
        // the codes the first one just wrote.
        await using var importLock = await DistributedLock.TryAcquireAsync(
            "GeneralLedger:FixedAssetImport:" + CurrentTenant.Id,
            timeout: TimeSpan.FromSeconds(15));
        // TryAcquireAsync waits up to 15 seconds for the tenant's lock and returns null if it is
        // still held, so a concurrent upload gets the busy message.
        if (importLock is null)
        {
            return Result.Fail<FixedAssetImportReportDto>(Localizer["FixedAssetImportBusy"].Value).ToResultDto();
        }

        // requiresNew keeps this transaction apart from any ambient one; every early return below
        // rolls it back explicitly before answering.
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);

        // The report is rebuilt here rather than trusted from an earlier validation, because the
        // register may have changed since then. This run happens inside the lock.
        var built = await BuildAsync(bytes);
        if (built.IsFailed)
        {
            await uow.RollbackAsync();
            return Result.Fail<FixedAssetImportReportDto>(built.Errors).ToResultDto();
        }

        var (report, planned) = built.Value;
        // Warnings do not block; CanImport is false only when the report carries at least one
        // error-severity issue.
        if (!report.CanImport)
        {
            await uow.RollbackAsync();
            return Result.Fail<FixedAssetImportReportDto>(Localizer["FixedAssetImportBlocked"].Value).ToResultDto();
        }

        // The create permission is checked once here, for the whole register.
        if (planned.Any(p => p.Kind == FixedAssetImportKindEnum.NewPurchase))
        {
            // CheckAsync throws when the permission is not granted, which ends the import before
            // any row is written. A file holding only take-ons never needs the create permission.
            await AuthorizationService.CheckAsync("GeneralLedger.FixedAssets.Create");
        }

        // Every planned code is checked against the register once more inside the transaction. If
        // any of them is already taken, the whole file is refused rather than skipping that row.
        var codes = planned.Select(p => p.Row.Code).ToList();
        if (await FixedAssetRepository.AnyAsync(a => codes.Contains(a.Code)))
        {
            await uow.RollbackAsync();
            return Result.Fail<FixedAssetImportReportDto>(Localizer["FixedAssetImportCodesTaken"].Value).ToResultDto();
        }

        // The asset service is resolved from the container at this point, so purchases use its
        // create logic inside this unit of work.
        var assetService = LazyServiceProvider.LazyGetRequiredService<FixedAssetAppService>();

        foreach (var asset in planned)
        {
            // Only rows that passed every check reach this loop, so the null-forgiving reads of
            // cost, acquisition date, category and funding below rely on that validation.
            var row = asset.Row;

            if (asset.Kind == FixedAssetImportKindEnum.NewPurchase)
            {
                // New purchases go through the regular create path.
                var createResult = await assetService.CreateInternalAsync(new CreateFixedAssetDto
                {
                    Code = row.Code,
                    Name = row.Name,
                    Description = row.Description,
                    CategoryId = asset.Category!.Id,
                    Cost = row.Cost!.Value,
                    SalvageValue = row.SalvageValue ?? 0m,
                    AcquisitionDate = row.AcquisitionDate!.Value,
                    UsefulLifeMonths = asset.UsefulLifeMonths,
                    FundingSource = asset.FundingSource!.Value,
                    CashBankAccountId = asset.CashBankAccountId,
                    DepreciationMethod = asset.DepreciationMethod,
                    AnnualRatePercent = asset.AnnualRatePercent,
                    DepreciationStartDate = asset.DepreciationStartDate,
                    BranchId = asset.BranchId
                });
                // One failed purchase rolls back every asset already written in this run. The
                // message names the sheet row number and the first error's text, or an empty
                // string if there is none.
                if (!createResult.IsSuccess)
                {
                    await uow.RollbackAsync();
                    return Result.Fail<FixedAssetImportReportDto>(
                        Localizer["FixedAssetImportRowFailed", row.RowNumber, createResult.Errors?.FirstOrDefault()?.Message ?? string.Empty].Value).ToResultDto();
                }

                // Skips the take-on path below, which would otherwise register the purchase a
                // second time.
                continue;
            }

            // No posting at all — see the class remark.
            var entity = FixedAssetEntity.CreateTakeOn(new CreateTakeOnFixedAssetArgs
            {
                Id = GuidGenerator.Create(),
                Code = row.Code,
                Name = row.Name,
                Description = row.Description,
                CategoryId = asset.Category!.Id,
                Cost = row.Cost!.Value,
                SalvageValue = row.SalvageValue ?? 0m,
                AcquisitionDate = row.AcquisitionDate!.Value,
                UsefulLifeMonths = asset.UsefulLifeMonths,
                DepreciationMethod = asset.DepreciationMethod,
                OpeningAccumulatedDepreciation = row.OpeningAccumulatedDepreciation ?? 0m,
                DepreciatedThroughDate = row.DepreciatedThroughDate!.Value,
                AnnualRatePercent = asset.AnnualRatePercent,
                DepreciationStartDate = asset.DepreciationStartDate,
                BranchId = asset.BranchId
            });
            // autoSave writes the take-on at once within the transaction, so later rows see it,
            // but nothing is committed until CompleteAsync.
            await FixedAssetRepository.InsertAsync(entity, autoSave: true);
        }

        // Commits every purchase and take-on together. The report returned is the one built at the
        // start of this run.
        await uow.CompleteAsync();
        return Result.Ok(report).ToResultDto();
    }

    // ---- Template --------------------------------------------------------

    [Authorize("GeneralLedger.FixedAssets.Import")]
    public Task<IRemoteStreamContent> DownloadTemplateAsync()
    {
        // The template is built in memory and handed back through a temporary file; nothing is
        // read from the ledger.
        return Task.FromResult(WriteWorkbook("FixedAssetsImportTemplate.xlsx", workbook =>
        {
            var sheet = workbook.CreateSheet(FixedAssetWorkbookParser.SheetName);
            // Uses the parser's own header list, so the template's columns are the ones the parser
            // reads.
            WriteHeader(workbook, sheet, FixedAssetWorkbookParser.Headers);

            // The kind values and the category rule are not discoverable
            // from the header row, so they go in a second sheet.
            var notes = workbook.CreateSheet("Read me");
            string[] lines =
            [
                Localizer["FixedAssetImportReadMeKind"].Value,
                Localizer["FixedAssetImportReadMeNewPurchase"].Value,
                Localizer["FixedAssetImportReadMeTakeOn"].Value,
                Localizer["FixedAssetImportReadMeCategory"].Value,
                Localizer["FixedAssetImportReadMeDates"].Value
            ];
            for (var i = 0; i < lines.Length; i++)
            {
                // One note per row in the first column of the second sheet, in the order listed.
                notes.CreateRow(i).CreateCell(0).SetCellValue(lines[i]);
            }

            // NPOI measures column width in 1/256 of a character, so this is about 120 characters,
            // wide enough for the notes to be read without wrapping.
            notes.SetColumnWidth(0, 120 * 256);
        }));
    }

    // ---- Preview ---------------------------------------------------------

    /// <summary>
    /// The branch ids named in the file that the branch service knows.
    /// </summary>
    private async Task<HashSet<Guid>> KnownBranchIdsAsync(List<FixedAssetParsedRow> rows)
    {
        // Collects distinct branch ids from the rows: blanks are dropped, values are trimmed and
        // deduplicated case-insensitively, and unparseable values are mapped to Guid.Empty and
        // then removed.
        var ids = rows.Select(r => r.BranchId)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Select(b => b.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(b => Guid.TryParse(b, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        var known = new HashSet<Guid>();
        if (ids.Count == 0)
        {
            // No branch was named, so the branch service is not called at all.
            return known;
        }

        // If the lookup fails or returns no list, the set stays empty and every row that names a
        // branch is later reported as BranchNotFound.
        var result = await BranchAppService.GetListByIdsAsync(ids);
        if (result.IsSuccess && result.Value is not null)
        {
            foreach (var branch in result.Value)
            {
                known.Add(branch.Id);
            }
        }

        return known;
    }

    /// <summary>
    /// The period-lock date, in UTC, or null where no lock is set or the
    /// setting does not parse.
    /// </summary>
    private async Task<DateTime?> GetPeriodLockAsync()
    {
        // The setting is read as a string; a missing or blank value means no period is locked.
        var raw = await SettingProvider.GetOrNullAsync("GeneralLedger.PeriodLockBeforeDate");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Parsed with the invariant culture and treated as UTC, so the lock date does not shift
        // with the server's culture or time zone.
        if (!DateTime.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var lockBefore))
        {
            return null;
        }

        // Truncated to midnight UTC so it compares with the month starts built during validation.
        // For example, a stored value with a time of day becomes the start of that day.
        return DateTime.SpecifyKind(lockBefore.Date, DateTimeKind.Utc);
    }

    /// <summary>
    /// What each imported account is worth once this file is in, against
    /// what the ledger says it is worth now.
    ///
    /// The register is compared account by account: an opening depreciation
    /// balance lives in Accumulated Depreciation, so cost and accumulated
    /// depreciation are checked separately.
    /// </summary>
    private async Task AddBalanceChecksAsync(FixedAssetImportReportDto report, List<PlannedAsset> takeOns, List<FixedAssetCategoryEntity> categories)
    {
        // Only take-ons are compared, so a file holding only purchases adds no balance checks.
        if (takeOns.Count == 0)
        {
            return;
        }

        // Root accounts used when a category names no account of its own; if the lookup fails, the
        // fallback is null and such rows are left out of the checks.
        var fixedAssetsRoot = await AccountManager.GetParentAccountByIdentifierAsync("FixedAssets");
        var accumRoot = await AccountManager.GetParentAccountByIdentifierAsync("AccumulatedDepreciation");

        // Takes a nullable category so existing assets whose category is missing also fall back to
        // the root account.
        Guid? AccountOfCost(FixedAssetCategoryEntity? c) =>
            c?.AssetAccountId ?? (fixedAssetsRoot.IsSuccess ? fixedAssetsRoot.Value?.Id : null);
        Guid? AccountOfAccum(FixedAssetCategoryEntity? c) =>
            c?.AccumulatedDepreciationAccountId ?? (accumRoot.IsSuccess ? accumRoot.Value?.Id : null);

        // The register as it stands, without disposed assets.
        var register = await FixedAssetRepository.GetListAsync(a => a.Status != FixedAssetStatusEnum.Disposed);
        var categoryById = categories.ToDictionary(c => c.Id);

        async Task CheckAsync(bool accumulated)
        {
            // Chooses which account each category maps to and which amount is summed, so the same
            // loop serves both the cost check and the accumulated-depreciation check.
            var accountOf = accumulated ? (Func<FixedAssetCategoryEntity, Guid?>)AccountOfAccum : AccountOfCost;
            // Sums the imported amounts per target account. Take-ons that map to no account are
            // dropped, and a blank figure counts as zero.
            var perAccount = takeOns
                .GroupBy(t => accountOf(t.Category))
                .Where(g => g.Key.HasValue)
                .ToDictionary(g => g.Key!.Value, g => g.Sum(t => accumulated
                    ? t.Row.OpeningAccumulatedDepreciation ?? 0m
                    : t.Row.Cost ?? 0m));

            foreach (var (accountId, imported) in perAccount)
            {
                // An account id that no longer resolves is skipped, with no check row and no
                // warning.
                var account = await AccountRepository.FindAsync(accountId);
                if (account is null)
                {
                    continue;
                }

                // The existing register's total for the same account, using the same
                // category-to-account mapping as the imported rows.
                var registerTotal = register
                    .Where(a => accountOf(categoryById.TryGetValue(a.CategoryId, out var c) ? c : null) == accountId)
                    .Sum(a => accumulated ? a.AccumulatedDepreciation : a.Cost);

                // Expected balance is register plus imported, rounded to five decimals. For
                // example, 10,000 already in the register plus 2,500 imported expects 12,500; a
                // ledger balance of 12,000 gives a difference of -500.
                var expected = Math.Round(registerTotal + imported, 5);
                var check = new FixedAssetBalanceCheckDto
                {
                    AccountCode = account.Code,
                    AccountName = account.EnglishName,
                    IsAccumulatedDepreciation = accumulated,
                    RegisterTotal = Math.Round(registerTotal, 5),
                    ImportedTotal = Math.Round(imported, 5),
                    ExpectedTotal = expected,
                    AccountBalance = account.Balance,
                    Difference = Math.Round(account.Balance - expected, 5)
                };
                // Every compared account gets a check row, including those that match.
                report.BalanceChecks.Add(check);

                // A mismatch is only a warning, so it shows in the report but never stops the
                // import.
                if (check.Difference != 0m)
                {
                    report.Issues.Add(new FixedAssetImportIssueDto
                    {
                        Code = account.Code,
                        Severity = FixedAssetImportSeverityEnum.Warning,
                        Message = accumulated ? "OpeningDepreciationDiffersFromBalance" : "TakeOnCostDiffersFromBalance"
                    });
                }
            }
        }

        // Cost accounts are checked first, then accumulated depreciation, which sets the order of
        // BalanceChecks in the report.
        await CheckAsync(accumulated: false);
        await CheckAsync(accumulated: true);
    }

    // ---- Validation ------------------------------------------------------

    private sealed class PlannedAsset
    {
        /// <summary>
        /// The parsed row plus the values resolved while it was validated, such as the category,
        /// funding source, cash account, method and branch, so the import does not look them up
        /// again.
        /// </summary>
        public FixedAssetParsedRow Row { get; set; } = null!;
        public FixedAssetImportKindEnum Kind { get; set; }
        public FixedAssetCategoryEntity? Category { get; set; }
        public int UsefulLifeMonths { get; set; }
        public FixedAssetFundingSourceEnum? FundingSource { get; set; }
        public Guid? CashBankAccountId { get; set; }
        public DepreciationMethodEnum? DepreciationMethod { get; set; }
        public decimal? AnnualRatePercent { get; set; }
        public DateTime? DepreciationStartDate { get; set; }
        public Guid? BranchId { get; set; }
    }

    /// <summary>
    /// Shared by validation and import: returns a report covering every row and the list of rows
    /// with no errors, or a failure only when the workbook itself cannot be read.
    /// </summary>
    private async Task<Result<(FixedAssetImportReportDto Report, List<PlannedAsset> Planned)>> BuildAsync(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // The parser reports file-level problems as a key in parseError; row-level problems arrive
        // in each row's Errors and are merged below.
        var rows = FixedAssetWorkbookParser.Parse(stream, out var parseError);

        if (parseError == "EmptyFile")
        {
            return Result.Fail<(FixedAssetImportReportDto, List<PlannedAsset>)>(Localizer["FixedAssetImportEmptyFile"].Value);
        }

        if (parseError == "SheetNotFound")
        {
            return Result.Fail<(FixedAssetImportReportDto, List<PlannedAsset>)>(Localizer["FixedAssetImportSheetNotFound"].Value);
        }

        // Any parse error key other than the three handled here falls through, and the rows
        // returned are validated as usual.
        if (parseError == "ExportNotImportable")
        {
            // An exported register is refused rather than read as an import.
            return Result.Fail<(FixedAssetImportReportDto, List<PlannedAsset>)>(Localizer["FixedAssetImportExportNotImportable"].Value);
        }

        var today = Clock.Now;
        // The first day of the current month, used to require that a take-on's depreciated-through
        // month is already over.
        var currentMonth = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var periodLock = await GetPeriodLockAsync();
        // True only when a lock is set and the user holds the unlock permission. It lets a
        // purchase dated before the lock through, but it never lets a first depreciation period
        // fall before the lock.
        var canReachLocked = periodLock is not null
                             && await AuthorizationService.IsGrantedAsync("GeneralLedger.PeriodManagement.UnlockPosting");

        // Loaded once and matched by name for every row, and also passed to the balance checks.
        var categories = await CategoryRepository.GetListAsync();

        // The whole register, not a page of it: uniqueness is a fact about
        // the ledger, and a paged lookup would let a duplicate through
        // exactly when the register is large enough to page.
        var existingCodes = (await (await FixedAssetRepository.GetQueryableAsync()).Select(a => a.Code).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        var cashAccounts = cashBankRoot.IsSuccess && cashBankRoot.Value is not null
            ? await AccountRepository.GetListAsync(a => a.ParentId == cashBankRoot.Value!.Id)
            : [];

        // Resolves every branch named in the file with one call before the row loop.
        var knownBranches = await KnownBranchIdsAsync(rows);

        var report = new FixedAssetImportReportDto { RowsRead = rows.Count };
        var planned = new List<PlannedAsset>();
        // Case-insensitive, like existingCodes, so "FA-1" followed by "fa-1" flags the second row
        // as DuplicateCodeInFile. Only the first occurrence is checked against the register.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            // Starts from the parser's own errors for the row; all keys are deduplicated before
            // they are reported.
            var errors = new List<string>(row.Errors);
            var warnings = new List<string>();

            var kind = ParseKind(row.Kind);
            if (kind is null)
            {
                errors.Add("InvalidKind");
            }

            if (string.IsNullOrWhiteSpace(row.Code))
            {
                errors.Add("MissingCode");
            }
            else if (!seenCodes.Add(row.Code))
            {
                errors.Add("DuplicateCodeInFile");
            }
            else if (existingCodes.Contains(row.Code))
            {
                errors.Add("CodeExists");
            }

            if (string.IsNullOrWhiteSpace(row.Name))
            {
                errors.Add("MissingName");
            }

            FixedAssetCategoryEntity? category = null;
            // Category names are compared trimmed and case-insensitively. A blank category counts
            // as not found, and two categories with the same name make the row ambiguous rather
            // than picking one.
            var matches = string.IsNullOrWhiteSpace(row.Category)
                ? []
                : categories.Where(c => string.Equals(c.Name?.Trim(), row.Category, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                category = matches[0];
            }
            else
            {
                errors.Add(matches.Count == 0 ? "CategoryNotFound" : "CategoryAmbiguous");
            }

            var cost = row.Cost ?? 0m;
            var salvage = row.SalvageValue ?? 0m;
            var accumulated = row.OpeningAccumulatedDepreciation ?? 0m;
            // Useful life comes from the row, then from the category default, and falls to zero
            // when neither is present, which is reported below as UsefulLifeMustBePositive.
            var months = row.UsefulLifeMonths ?? category?.DefaultUsefulLifeMonths ?? 0;

            if (cost <= 0)
            {
                errors.Add("CostMustBePositive");
            }

            // Also catches a negative salvage value. With a cost of zero or less, the cost error
            // above is raised as well.
            if (salvage < 0 || salvage > cost)
            {
                errors.Add("SalvageExceedsCost");
            }

            if (months <= 0)
            {
                errors.Add("UsefulLifeMustBePositive");
            }

            if (row.AcquisitionDate is null)
            {
                errors.Add("MissingAcquisitionDate");
            }
            else if (row.AcquisitionDate.Value.Date > today.Date)
            {
                errors.Add("AcquisitionDateInFuture");
            }
            else if (kind == FixedAssetImportKindEnum.NewPurchase)
            {
                // The first depreciation a purchase books is the month after
                // acquisition.
                var acquisitionMonth = new DateTime(row.AcquisitionDate.Value.Year, row.AcquisitionDate.Value.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                var firstPeriod = acquisitionMonth.AddMonths(1);
                // With a lock on 1 April, a purchase acquired on 10 February first depreciates on
                // 1 March and is refused even with the unlock permission. One acquired on 15 March
                // first depreciates on 1 April, so it passes this test but needs the permission
                // for the next.
                if (periodLock is not null && firstPeriod < periodLock.Value)
                {
                    errors.Add("PurchaseFirstDepreciationInLockedPeriod");
                }
                else if (!canReachLocked && row.AcquisitionDate.Value.Date < periodLock?.Date)
                {
                    errors.Add("AcquisitionInLockedPeriod");
                }
            }

            // --- Kind-specific --------------------------------------------
            FixedAssetFundingSourceEnum? funding = null;
            Guid? cashBankAccountId = null;

            if (kind == FixedAssetImportKindEnum.NewPurchase)
            {
                // Adds the same key as the general salvage check; the Distinct at reporting time
                // keeps it from being listed twice.
                if (cost > 0 && salvage == cost)
                {
                    // A purchase with salvage equal to cost has nothing to
                    // depreciate. A take-on may carry it (fully depreciated).
                    errors.Add("SalvageExceedsCost");
                }

                // A purchase starts with no depreciation, so any opening figure or
                // depreciated-through date is an error rather than being ignored.
                if (accumulated != 0m || row.DepreciatedThroughDate is not null)
                {
                    errors.Add("NewPurchaseHasOpeningDepreciation");
                }

                funding = ParseFunding(row.FundingSource);
                if (funding is null)
                {
                    errors.Add("InvalidFundingSource");
                }
                else if (funding == FixedAssetFundingSourceEnum.CashBank)
                {
                    // Blank is an error here, not a defaulting: inferring the
                    // cash account would be a guess made against money the
                    // workbook did not name.
                    var cash = string.IsNullOrWhiteSpace(row.CashBankAccountCode)
                        ? []
                        : cashAccounts.Where(a => string.Equals(a.Code, row.CashBankAccountCode, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (cash.Count == 1)
                    {
                        cashBankAccountId = cash[0].Id;
                    }
                    else
                    {
                        errors.Add(string.IsNullOrWhiteSpace(row.CashBankAccountCode) ? "CashBankAccountRequired" : "CashBankAccountNotFound");
                    }
                }
            }
            else if (kind == FixedAssetImportKindEnum.TakeOn)
            {
                // Opening depreciation may not go below zero or above the depreciable base. For
                // example, with cost 10,000 and salvage 1,000, at most 9,000 is allowed; exactly
                // 9,000 means fully depreciated.
                if (accumulated < 0 || accumulated > cost - salvage)
                {
                    errors.Add("OpeningDepreciationExceedsBase");
                }

                if (row.DepreciatedThroughDate is null)
                {
                    errors.Add("MissingDepreciatedThrough");
                }
                else if (row.AcquisitionDate is not null)
                {
                    var through = new DateTime(row.DepreciatedThroughDate.Value.Year, row.DepreciatedThroughDate.Value.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                    var acquired = new DateTime(row.AcquisitionDate.Value.Year, row.AcquisitionDate.Value.Month, 1, 0, 0, 0, DateTimeKind.Utc);

                    if (through < acquired)
                    {
                        errors.Add("DepreciatedThroughBeforeAcquisition");
                    }
                    else if (through >= currentMonth)
                    {
                        errors.Add("DepreciatedThroughNotInPast");
                    }
                    else
                    {
                        // The first period depreciated is the month after
                        // depreciated-through.
                        var firstPeriod = through.AddMonths(1);
                        // For a take-on there is no permission bypass: depreciated through
                        // February with a lock on 1 April puts the first new period on 1 March,
                        // which is refused.
                        if (periodLock is not null && firstPeriod < periodLock.Value)
                        {
                            errors.Add("FirstDepreciationInLockedPeriod");
                        }
                        else if (months > 0 && cost > salvage && !errors.Contains("OpeningDepreciationExceedsBase"))
                        {
                            // Counts whole months from the acquisition month up to the through
                            // month, the through month itself not counted. Acquired in March and
                            // depreciated through February of the next year gives 11 periods; the
                            // same month gives zero.
                            var inServicePeriods = (through.Year - acquired.Year) * 12 + (through.Month - acquired.Month);
                            // Straight-line estimate: the monthly charge rounded to cents, times
                            // the periods, capped at the base. With cost 12,000, no salvage and 60
                            // months, 11 periods imply 2,200; an opening 2,400 is off by 200 and
                            // warns.
                            var implied = Math.Min(cost - salvage, Math.Round((cost - salvage) / months, 2, MidpointRounding.AwayFromZero) * inServicePeriods);
                            // A tolerance of one unit absorbs rounding; anything larger is only a
                            // warning, so the figure given is still used.
                            if (Math.Abs(implied - accumulated) > 1m)
                            {
                                warnings.Add("OpeningDepreciationOffSchedule");
                            }
                        }
                    }
                }

                // A take-on posts nothing, so a funding source or cash account in its row is
                // unused and only noted.
                if (!string.IsNullOrWhiteSpace(row.FundingSource) || !string.IsNullOrWhiteSpace(row.CashBankAccountCode))
                {
                    warnings.Add("TakeOnFundingIgnored");
                }
            }

            DepreciationMethodEnum? method = null;
            // The method is optional; a blank cell leaves it null, and only a value that cannot be
            // read is an error.
            if (!string.IsNullOrWhiteSpace(row.Method))
            {
                method = ParseMethod(row.Method);
                if (method is null)
                {
                    errors.Add("InvalidMethod");
                }
            }

            // A blank rate does not match this pattern, so it is allowed; a given rate must be
            // above zero and at most 100.
            if (row.AnnualRatePercent is <= 0m or > 100m)
            {
                errors.Add("InvalidRate");
            }

            Guid? branchId = null;
            if (!string.IsNullOrWhiteSpace(row.BranchId))
            {
                // A value that is not a GUID at all and a GUID the branch service does not know
                // are reported with different keys.
                if (!Guid.TryParse(row.BranchId, out var parsedBranch))
                {
                    errors.Add("InvalidBranchId");
                }
                else if (!knownBranches.Contains(parsedBranch))
                {
                    errors.Add("BranchNotFound");
                }
                else
                {
                    branchId = parsedBranch;
                }
            }

            // Every issue carries a message key rather than localized text.
            foreach (var code in errors.Distinct())
            {
                report.Issues.Add(Issue(row, FixedAssetImportSeverityEnum.Error, code));
            }

            foreach (var code in warnings)
            {
                report.Issues.Add(Issue(row, FixedAssetImportSeverityEnum.Warning, code));
            }

            // Every row is listed in the report, valid or not. The category shows the matched name
            // when there is one, or the text from the file otherwise.
            report.Rows.Add(new FixedAssetImportRowDto
            {
                RowNumber = row.RowNumber,
                Kind = kind,
                Code = row.Code,
                Name = row.Name,
                CategoryName = category?.Name ?? row.Category,
                Cost = cost,
                SalvageValue = salvage,
                AcquisitionDate = row.AcquisitionDate,
                UsefulLifeMonths = months,
                OpeningAccumulatedDepreciation = kind == FixedAssetImportKindEnum.TakeOn ? accumulated : 0m,
                DepreciatedThroughDate = kind == FixedAssetImportKindEnum.TakeOn ? row.DepreciatedThroughDate : null,
                FundingSource = funding,
                CashBankAccountCode = row.CashBankAccountCode,
                NetBookValue = Math.Round(cost - (kind == FixedAssetImportKindEnum.TakeOn ? accumulated : 0m), 5),
                DepreciationMethod = method,
                AnnualRatePercent = row.AnnualRatePercent,
                DepreciationStartDate = row.DepreciationStartDate,
                BranchId = branchId
            });

            // Only error-free rows are planned, so the counts and totals below cover those rows
            // alone, even when other rows block the import.
            if (errors.Count == 0)
            {
                planned.Add(new PlannedAsset
                {
                    Row = row,
                    Kind = kind!.Value,
                    Category = category,
                    UsefulLifeMonths = months,
                    FundingSource = funding,
                    CashBankAccountId = cashBankAccountId,
                    DepreciationMethod = method,
                    AnnualRatePercent = row.AnnualRatePercent,
                    DepreciationStartDate = row.DepreciationStartDate,
                    BranchId = branchId
                });
            }
        }

        // A file with no data rows plans nothing, so without this error it would import nothing
        // and still report success.
        if (rows.Count == 0)
        {
            // An empty register has no row to report against, so it is
            // reported once and blocks the import.
            report.Issues.Add(new FixedAssetImportIssueDto { Severity = FixedAssetImportSeverityEnum.Error, Message = "NoRows" });
        }

        report.NewPurchases = planned.Count(p => p.Kind == FixedAssetImportKindEnum.NewPurchase);
        report.TakeOns = planned.Count(p => p.Kind == FixedAssetImportKindEnum.TakeOn);
        report.TotalCost = planned.Sum(p => p.Row.Cost ?? 0m);
        report.TotalOpeningAccumulatedDepreciation = planned
            .Where(p => p.Kind == FixedAssetImportKindEnum.TakeOn)
            .Sum(p => p.Row.OpeningAccumulatedDepreciation ?? 0m);

        // Balance checks run after the row loop so they see every valid take-on at once, and they
        // may add warnings but never errors.
        await AddBalanceChecksAsync(report, planned.Where(p => p.Kind == FixedAssetImportKindEnum.TakeOn).ToList(), categories);

        // Decided last, after all row issues, the empty-file issue and the balance warnings are
        // in.
        report.CanImport = !report.Issues.Any(i => i.Severity == FixedAssetImportSeverityEnum.Error);

        return Result.Ok((report, planned));
    }

    /// <summary>
    /// The row number and code let each issue be traced back to its sheet row; the message is a
    /// key, not localized text.
    /// </summary>
    private static FixedAssetImportIssueDto Issue(FixedAssetParsedRow row, FixedAssetImportSeverityEnum severity, string key) => new()
    {
        RowNumber = row.RowNumber,
        Code = row.Code,
        Severity = severity,
        Message = key
    };

    // ---- Helpers ---------------------------------------------------------

    private static string Normalize(string? value) =>
        (value ?? string.Empty)
            .Replace(" ", string.Empty)
            .Replace("-", string.Empty)
            .Replace("_", string.Empty)
            .Replace("/", string.Empty)
            .ToLowerInvariant();

    /// <summary>
    /// After Normalize, which strips spaces, hyphens, underscores and slashes and lowercases the
    /// text, "New Purchase", "new-purchase" and "NEW_PURCHASE" all match. A digit code and an
    /// Arabic-script form are accepted for each kind.
    /// </summary>
    private static FixedAssetImportKindEnum? ParseKind(string? value) => Normalize(value) switch
    {
        "newpurchase" or "purchase" or "new" or "1" or "شراءجديد" => FixedAssetImportKindEnum.NewPurchase,
        "takeon" or "opening" or "existing" or "2" or "رصيدافتتاحي" => FixedAssetImportKindEnum.TakeOn,
        _ => null
    };

    /// <summary>
    /// Blank or unknown text gives null, which for a purchase is reported as InvalidFundingSource;
    /// a take-on never consults it.
    /// </summary>
    private static FixedAssetFundingSourceEnum? ParseFunding(string? value) => Normalize(value) switch
    {
        "cashbank" or "cash" or "bank" or "1" => FixedAssetFundingSourceEnum.CashBank,
        "tradepayables" or "payables" or "credit" or "2" => FixedAssetFundingSourceEnum.TradePayables,
        _ => null
    };

    /// <summary>
    /// Same normalization as the kind; a blank method never reaches this because the caller skips
    /// it.
    /// </summary>
    private static DepreciationMethodEnum? ParseMethod(string? value) => Normalize(value) switch
    {
        "straightline" or "straight" or "sl" or "1" or "القسطالثابت" => DepreciationMethodEnum.StraightLine,
        "decliningbalance" or "declining" or "db" or "2" or "القسطالمتناقص" => DepreciationMethodEnum.DecliningBalance,
        _ => null
    };

    /// <summary>
    /// Reads the upload fully into memory so the same bytes can be parsed more than once.
    /// </summary>
    private static async Task<byte[]?> ReadAsync(IRemoteStreamContent? file)
    {
        if (file is null)
        {
            return null;
        }

        await using var stream = file.GetStream();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static void WriteHeader(XSSFWorkbook workbook, ISheet sheet, string[] headers)
    {
        // One bold style is created per header row and shared by all of its cells.
        var font = workbook.CreateFont();
        font.IsBold = true;
        var style = workbook.CreateCellStyle();
        style.SetFont(font);

        var header = sheet.CreateRow(0);
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = header.CreateCell(i);
            cell.SetCellValue(headers[i]);
            cell.CellStyle = style;
            // Width is the header length plus four characters, but never below 14. For example, a
            // 20-character header gets 24 characters.
            sheet.SetColumnWidth(i, Math.Max(14, headers[i].Length + 4) * 256);
        }
    }

    private static IRemoteStreamContent WriteWorkbook(string downloadName, Action<XSSFWorkbook> write)
    {
        // A unique temporary path per workbook, so concurrent downloads do not share a file.
        var path = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";
        using (var output = new FileStream(path, FileMode.Create))
        using (var workbook = new XSSFWorkbook())
        {
            write(workbook);
            // The workbook and the output stream are both disposed here, which closes the file
            // before it is reopened for reading.
            workbook.Write(output, false);
        }

        // DeleteOnClose removes the temporary file once the returned stream is disposed, and
        // disposeStream hands that stream to the response to dispose.
        return new RemoteStreamContent(
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose),
            downloadName,
            disposeStream: true);
    }

    // ---- Export ----------------------------------------------------------

    /// <summary>
    /// The register exactly as it stands, under the template's column names,
    /// with a second sheet listing each category's default useful life and
    /// account codes.
    ///
    /// Depreciated Through is the later of the asset's own depreciated-through
    /// date and the last period depreciation was posted for it; it stays
    /// empty where neither exists.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<IRemoteStreamContent> DownloadExportAsync()
    {
        // Every asset is exported, disposed ones included, sorted by code case-insensitively.
        var assets = (await FixedAssetRepository.GetListAsync()).OrderBy(a => a.Code, StringComparer.OrdinalIgnoreCase).ToList();
        var categories = await CategoryRepository.GetListAsync();
        var categoryById = categories.ToDictionary(c => c.Id);
        // The last depreciated period per asset is found by the database with one grouped query,
        // not by loading every depreciation row.
        var depreciations = await (await DepreciationRepository.GetQueryableAsync())
            .GroupBy(d => d.FixedAssetId)
            .Select(g => new { FixedAssetId = g.Key, Last = g.Max(d => d.PeriodDate) })
            .ToListAsync();
        var lastPosted = depreciations.ToDictionary(x => x.FixedAssetId, x => x.Last);

        // Collects each account id the categories refer to, so all their codes are fetched in one
        // query.
        var accountIds = categories
            .SelectMany(c => new Guid?[] { c.AssetAccountId, c.AccumulatedDepreciationAccountId, c.DepreciationExpenseAccountId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        var accountCodes = (await AccountRepository.GetListAsync(a => accountIds.Contains(a.Id)))
            .ToDictionary(a => a.Id, a => a.Code);

        // Returns an empty cell for a missing id or an account that no longer exists.
        string Code(Guid? id) => id is not null && accountCodes.TryGetValue(id.Value, out var c) ? c : string.Empty;

        return WriteWorkbook($"FixedAssets_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx", workbook =>
        {
            var dateCell = workbook.CreateCellStyle();
            // Acquisition dates are written as full dates, while the through column below shows
            // only year and month.
            dateCell.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
            var monthCell = workbook.CreateCellStyle();
            monthCell.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm");

            var sheet = workbook.CreateSheet("Register");
            WriteHeader(workbook, sheet,
            [
                "Asset Code", "Asset Name", "Category", "Cost", "Salvage Value",
                "Acquisition Date", "Useful Life (Months)", "Accumulated Depreciation",
                "Net Book Value", "Status", "Depreciated Through", "Kind"
            ]);

            for (var i = 0; i < assets.Count; i++)
            {
                var asset = assets[i];
                // Data starts on the second row, under the header.
                var row = sheet.CreateRow(i + 1);

                row.CreateCell(0).SetCellValue(asset.Code);
                row.CreateCell(1).SetCellValue(asset.Name);
                // An asset whose category is missing gets an empty category cell.
                row.CreateCell(2).SetCellValue(categoryById.TryGetValue(asset.CategoryId, out var c) ? c.Name : string.Empty);
                row.CreateCell(3).SetCellValue((double)asset.Cost);
                row.CreateCell(4).SetCellValue((double)asset.SalvageValue);
                var acquired = row.CreateCell(5);
                acquired.SetCellValue(asset.AcquisitionDate);
                acquired.CellStyle = dateCell;
                row.CreateCell(6).SetCellValue(asset.UsefulLifeMonths);
                row.CreateCell(7).SetCellValue((double)asset.AccumulatedDepreciation);
                row.CreateCell(8).SetCellValue((double)asset.NetBookValue);
                // The status is written as localized text, looked up by the enum's numeric value.
                row.CreateCell(9).SetCellValue(Localizer[$"FixedAssetStatusEnum:{(int)asset.Status}"].Value);

                var through = asset.DepreciatedThroughDate;
                // Keeps the later of the asset's own date and the last posted period. For example,
                // a take-on depreciated through January with periods posted up to March exports
                // March.
                if (lastPosted.TryGetValue(asset.Id, out var last) && (through is null || last > through))
                {
                    through = last;
                }

                // With neither date present, the cell is not created and stays empty.
                if (through is not null)
                {
                    var throughCell = row.CreateCell(10);
                    throughCell.SetCellValue(through.Value);
                    throughCell.CellStyle = monthCell;
                }

                // Written with the same words the import's kind parser accepts.
                row.CreateCell(11).SetCellValue(asset.IsTakeOn ? "TakeOn" : "NewPurchase");
            }

            // One width per register column, twelve in all, in characters.
            int[] widths = [16, 36, 24, 14, 14, 14, 12, 16, 16, 18, 14, 14];
            for (var i = 0; i < widths.Length; i++)
            {
                sheet.SetColumnWidth(i, widths[i] * 256);
            }

            // --- The register's key sheet --------------------------------
            // One row per category: its default useful life and the three
            // account codes it carries.
            var categorySheet = workbook.CreateSheet("Categories");
            WriteHeader(workbook, categorySheet,
            [
                "Category", "Default Useful Life (Months)", "Asset Account Code",
                "Accumulated Depreciation Account Code", "Depreciation Expense Account Code"
            ]);

            // Categories are listed by name, case-insensitively, independent of the asset order
            // above.
            var rows = categories.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            for (var i = 0; i < rows.Count; i++)
            {
                var c = rows[i];
                var row = categorySheet.CreateRow(i + 1);
                row.CreateCell(0).SetCellValue(c.Name);
                row.CreateCell(1).SetCellValue(c.DefaultUsefulLifeMonths);
                row.CreateCell(2).SetCellValue(Code(c.AssetAccountId));
                row.CreateCell(3).SetCellValue(Code(c.AccumulatedDepreciationAccountId));
                row.CreateCell(4).SetCellValue(Code(c.DepreciationExpenseAccountId));
            }

            // All five category columns share one width of about 30 characters.
            for (var i = 0; i < 5; i++)
            {
                categorySheet.SetColumnWidth(i, 30 * 256);
            }
        });
    }
}
