/*
 * Turns a chart of accounts into Excel workbooks and back: a template built from a fixed catalog,
 * an export of the live tree, and an import that reads an uploaded workbook, plans it against the
 * current chart and then either only reports on it or also applies it. Validation and import share
 * one path. BuildReportAsync parses the file, LoadExistingChartAsync snapshots the chart, the
 * planner turns both into a plan, and DescribeAsync turns the plan into a report whose blocking
 * issues decide CanImport. ImportAsync writes the plan in depth order, parks accounts the file
 * left out under one park root per account type, and moves posting roles onto their holders last.
 * CloseParkedAccountsAsync works on its own, on whatever already sits beneath the park roots.
 */
using System.Text.Json;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// The permission on the class applies to every public method. The constructor parameters are only
/// copied into the fields below and are not used anywhere else.
/// </summary>
[Authorize("GeneralLedger.ChartOfAccounts.Import")]
public class ChartOfAccountsImportAppService(
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<CurrencyEntity, Guid> currencyRepository,
        AccountChangeGuard changeGuard,
        AccountManager accountManager,
        IEnumerable<ICoaReferencedAccountsContributor> referencedAccountsContributors,
        IStringLocalizer<GeneralLedgerResource> localizer)
    : GeneralLedgerAppService, IChartOfAccountsImportAppService
{
    private readonly IRepository<AccountEntity, Guid> AccountRepository = accountRepository;
    private readonly IRepository<JournalEntity, Guid> JournalRepository = journalRepository;
    private readonly IRepository<CurrencyEntity, Guid> CurrencyRepository = currencyRepository;
    private readonly AccountChangeGuard ChangeGuard = changeGuard;
    private readonly AccountManager AccountManager = accountManager;
    /// <summary>
    /// A null contributor sequence becomes an empty one. LoadExistingChartAsync can then loop over
    /// it without a check, and the chart ends up with no referenced accounts.
    /// </summary>
    private readonly IEnumerable<ICoaReferencedAccountsContributor> ReferencedAccountsContributors =
        referencedAccountsContributors ?? [];
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer = localizer;
    /// <summary>
    /// One shared instance serves every BuildReportAsync call. Case-insensitive binding lets the
    /// input JSON spell a property "roots" or "Roots" and bind it either way.
    /// </summary>
    private static readonly JsonSerializerOptions InputJsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>The most levels the chart may have.</summary>
    private const int MaxLevels = 5;

    /// <summary>The canonical hierarchy the import builds.</summary>
    public Task<ResultDto<CoaImportInput>> GetTemplateSetupAsync() =>
        Task.FromResult(Result.Ok(new CoaImportInput
        {
            Roots = CoaTemplateCatalog.Roots,
            ContraCodes = CoaTemplateCatalog.ContraCodes
        }).ToResultDto());

    /// <summary>
    /// The workbook is written to a uniquely named temporary .xlsx file, which is closed and then
    /// reopened for reading, so the returned content streams from that file on disk. Both sheets
    /// must exist before Write, which serialises the whole workbook in one call.
    /// </summary>
    public Task<IRemoteStreamContent> DownloadTemplateAsync()
    {
        // The random Guid in the file name keeps two downloads running at the same time from
        // writing to the same path.
        var tempFilePath = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";
        using (var stream = new FileStream(tempFilePath, FileMode.Create))
        using (var workbook = new XSSFWorkbook())
        {
            WriteTemplateSheet(workbook);
            WriteReadMeSheet(workbook);
            // Passing false leaves the FileStream open after the write. The surrounding using
            // block then disposes both the workbook and the stream.
            workbook.Write(stream, false);
        }

        // The file is reopened only after the using block has flushed and closed the writing
        // handle, so the reader sees the complete workbook; DeleteOnClose removes it when the
        // returned stream closes.
        var file = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        return Task.FromResult<IRemoteStreamContent>(
            new RemoteStreamContent(file, "ChartOfAccountsTemplate.xlsx"));
    }

    /// <summary>
    /// Row 0 holds six headers, and catalog entry i lands on sheet row i + 1; catalog entry 0
    /// therefore appears on Excel row 2. These are the same six leading columns that
    /// DownloadExportAsync writes, in the same order.
    /// </summary>
    private void WriteTemplateSheet(XSSFWorkbook workbook)
    {
        var sheet = workbook.CreateSheet(CoaWorkbookParser.SheetName);

        var headerFont = workbook.CreateFont();
        headerFont.IsBold = true;
        var headerStyle = workbook.CreateCellStyle();
        headerStyle.SetFont(headerFont);

        // Keep codes as typed — Excel would otherwise read "0001" as 1.
        var textStyle = workbook.CreateCellStyle();
        textStyle.DataFormat = workbook.CreateDataFormat().GetFormat("@");

        string[] headers =
        [
            "Account Code", "Old Code", "Arabic Name", "English Name", "Accepts Entries",
            "Role Identifier"
        ];
        var header = sheet.CreateRow(0);
        for (var c = 0; c < headers.Length; c++)
        {
            var cell = header.CreateCell(c);
            cell.SetCellValue(headers[c]);
            cell.CellStyle = headerStyle;
        }

        // A null OldCode or Identifier becomes an empty cell. IsPostable is written as the text
        // "Yes" or "No", not as a boolean cell.
        for (var i = 0; i < CoaTemplateCatalog.Rows.Count; i++)
        {
            var row = CoaTemplateCatalog.Rows[i];
            var r = sheet.CreateRow(i + 1);
            var code = r.CreateCell(0);
            // Only the code column gets the text format. The other cells hold names, flags and
            // identifiers, where leading zeros do not arise.
            code.CellStyle = textStyle;
            code.SetCellValue(row.Code);
            r.CreateCell(1).SetCellValue(row.OldCode ?? string.Empty);
            r.CreateCell(2).SetCellValue(row.ArabicName);
            r.CreateCell(3).SetCellValue(row.EnglishName);
            r.CreateCell(4).SetCellValue(row.IsPostable ? "Yes" : "No");
            r.CreateCell(5).SetCellValue(row.Identifier ?? string.Empty);
        }

        int[] widths = [16, 16, 44, 44, 16, 30];
        for (var c = 0; c < widths.Length; c++)
        {
            // NPOI measures column width in 1/256ths of a character, so a value of 44 gives a
            // column about 44 characters wide.
            sheet.SetColumnWidth(c, widths[c] * 256);
        }
    }

    /// <summary>
    /// Writes one line per row in column A. Empty strings leave blank rows as spacing, and the
    /// localised lines follow the culture the localizer resolves for the current request.
    /// </summary>
    private void WriteReadMeSheet(XSSFWorkbook workbook)
    {
        var sheet = workbook.CreateSheet("Read me");
        // The roots line lists every catalog root as "code = account type", joined by " · ". The
        // contra line lists the contra codes joined by commas. Both come straight from
        // CoaTemplateCatalog, so the read-me matches the hierarchy GetTemplateSetupAsync returns.
        string[] lines =
        [
            Localizer["CoaTemplateReadMeTitle"].Value,
            string.Empty,
            Localizer["CoaTemplateReadMeParentage"].Value,
            Localizer["CoaTemplateReadMePostable"].Value,
            Localizer["CoaTemplateReadMeRoles"].Value,
            string.Empty,
            Localizer["CoaTemplateReadMeRootsTitle"].Value,
            string.Join(" · ", CoaTemplateCatalog.Roots.Select(r => $"{r.Code} = {r.AccountType}")),
            string.Empty,
            Localizer["CoaTemplateReadMeContraTitle"].Value,
            string.Join(", ", CoaTemplateCatalog.ContraCodes),
            string.Empty,
            Localizer["CoaTemplateReadMeEmptyParents"].Value
        ];

        for (var i = 0; i < lines.Length; i++)
        {
            sheet.CreateRow(i).CreateCell(0).SetCellValue(lines[i]);
        }

        // A single column 120 characters wide keeps each read-me line on screen without wrapping.
        sheet.SetColumnWidth(0, 120 * 256);
    }

    /// <summary>
    /// The chart as a workbook in the import's own shape.
    /// </summary>
    public async Task<IRemoteStreamContent> DownloadExportAsync()
    {
        // The snapshot is used here only to filter the tree and to read each account's identifier.
        var chart = await LoadExistingChartAsync();

        // The displayed tree is the live account tree, minus the machine and
        // the parking infrastructure. A heading with nothing beneath it rides
        // along on purpose: the import takes it the same way.
        var tree = await AccountTreeBuilder.BuildAsync(AccountRepository);
        var rows = new List<AccountTreeNodeDto>();
        foreach (var root in tree.Roots)
        {
            // A parent is added before its children, depth first, so every row's parent appears
            // somewhere above it in the sheet.
            CollectExportable(root, chart, rows);
        }

        var tempFilePath = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";
        using (var stream = new FileStream(tempFilePath, FileMode.Create))
        using (var workbook = new XSSFWorkbook())
        {
            var sheet = workbook.CreateSheet(CoaWorkbookParser.SheetName);

            var headerFont = workbook.CreateFont();
            headerFont.IsBold = true;
            var headerStyle = workbook.CreateCellStyle();
            headerStyle.SetFont(headerFont);

            var textStyle = workbook.CreateCellStyle();
            textStyle.DataFormat = workbook.CreateDataFormat().GetFormat("@");

            string[] headers =
            [
                "Account Code", "Old Code", "Arabic Name", "English Name", "Accepts Entries",
                "Role Identifier", "Account Type", "Nature", "Parent Code", "Balance"
            ];
            var header = sheet.CreateRow(0);
            for (var c = 0; c < headers.Length; c++)
            {
                var cell = header.CreateCell(c);
                cell.SetCellValue(headers[c]);
                cell.CellStyle = headerStyle;
            }

            // Every collected node passed the ById check in CollectExportable, so the indexer
            // lookup two lines down always finds its entry.
            for (var i = 0; i < rows.Count; i++)
            {
                var node = rows[i];
                var existing = chart.ById[node.AccountId];
                var row = sheet.CreateRow(i + 1);

                var code = row.CreateCell(0);
                code.CellStyle = textStyle;
                code.SetCellValue(node.Code ?? string.Empty);

                // Old Code is a migration aid only; on a chart that is already
                // whole there is nothing to put there.
                row.CreateCell(1).SetCellValue(string.Empty);
                row.CreateCell(2).SetCellValue(node.ArabicName ?? string.Empty);
                row.CreateCell(3).SetCellValue(node.EnglishName ?? string.Empty);
                row.CreateCell(4).SetCellValue(node.IsPostable ? "Yes" : "No");
                // The role identifier is taken from the chart snapshot, while every other column
                // comes from the tree node.
                row.CreateCell(5).SetCellValue(existing.Identifier ?? string.Empty);
                // Type and nature are written as enum names. These columns, together with parent
                // code and balance, follow the six columns the template has.
                row.CreateCell(6).SetCellValue(node.AccountType.ToString());
                row.CreateCell(7).SetCellValue(node.DefaultType.ToString());

                // The parent code gets the same text format as the account code, so a parent such
                // as "0001" keeps its leading zeros.
                var parent = row.CreateCell(8);
                parent.CellStyle = textStyle;
                parent.SetCellValue(node.ParentCode ?? string.Empty);

                // A numeric Excel cell holds a double, so the decimal balance is converted before
                // it is written.
                row.CreateCell(9).SetCellValue((double)node.Balance);
            }

            int[] widths = [16, 16, 44, 44, 16, 30, 14, 12, 16, 18];
            for (var c = 0; c < widths.Length; c++)
            {
                sheet.SetColumnWidth(c, widths[c] * 256);
            }

            workbook.Write(stream, false);
        }

        // DeleteOnClose — the OS removes the temporary file when the returned
        // stream closes.
        var file = new FileStream(
            tempFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.DeleteOnClose);

        // The file name carries the UTC time as yyyyMMdd_HHmmss, so exports taken at different
        // seconds get different names.
        return new RemoteStreamContent(
            file,
            $"ChartOfAccounts_Import_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx");
    }

    /// <summary>
    /// A node missing from chart.ById ends the walk for its whole subtree. Park roots and machine
    /// accounts are left out of ById by LoadExistingChartAsync, so returning at a park root also
    /// drops every parked account beneath it, even though those accounts are themselves in ById.
    /// </summary>
    private static void CollectExportable(
            AccountTreeNodeDto node,
            CoaExistingChart chart,
            List<AccountTreeNodeDto> target)
    {
        // Everything in chart.ById is part of the importable shape. The park
        // is not — and it is exactly the rows that filter keeps out.
        if (!chart.ById.ContainsKey(node.AccountId)) return;

        target.Add(node);
        foreach (var child in node.Children)
        {
            // Recursing after adding the node gives a pre-order list: a heading, then each child
            // subtree in the order the tree builder lists them.
            CollectExportable(child, chart, target);
        }
    }

    /// <summary>
    /// Nothing is written here. A report full of blocking issues still comes back as a successful
    /// result with CanImport set to false. Only the failures of BuildReportAsync turn into a failed
    /// call: a missing file, an empty workbook or a missing sheet.
    /// </summary>
    public async Task<ResultDto<CoaImportReportDto>> ValidateAsync(
        IRemoteStreamContent file,
        string input)
    {
        var built = await BuildReportAsync(file, input);
        return built.IsFailed
            ? Result.Fail<CoaImportReportDto>(built.Errors).ToResultDto()
            : Result.Ok(built.Value.Report).ToResultDto();
    }

    /// <summary>
    /// One transaction for the whole file. Either the file lands and the live
    /// tree is rewritten, or none of it does.
    /// </summary>
    [UnitOfWork]
    [Authorize("GeneralLedger.ChartOfAccounts.Import")]
    public async Task<ResultDto<CoaImportReportDto>> ImportAsync(
        IRemoteStreamContent file,
        string input)
    {
        // The report is rebuilt from the file, not taken from an earlier validation, so every
        // check runs against the chart as it stands inside this unit of work.
        var built = await BuildReportAsync(file, input);
        if (built.IsFailed)
        {
            return Result.Fail<CoaImportReportDto>(built.Errors).ToResultDto();
        }

        var report = built.Value.Report;
        // Any blocking issue refuses the whole file before a single account is touched.
        if (!report.CanImport)
        {
            return Result.Fail<CoaImportReportDto>(Localizer["CoaImportBlocked"]).ToResultDto();
        }

        // Every new account, and any park root created below, takes its currency from the first
        // currency the repository returns.
        var currency = await CurrencyRepository.FirstOrDefaultAsync();
        if (currency is null)
        {
            return Result.Fail<CoaImportReportDto>(
                Localizer["ChartOfAccountsNoCurrency"]).ToResultDto();
        }

        // idByCode maps each planned code to the id of the account that now holds it, and
        // rootIdByCode maps it to that account's root. Both compare codes ignoring case, so "a1"
        // and "A1" resolve to the same entry.
        var plan = built.Value.Plan;
        var idByCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var rootIdByCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        // Parents are planned before their children, so by the time a planned
        // account is created its parent — and therefore its root and depth —
        // already exists.
        foreach (var planned in plan.Accounts.OrderBy(a => a.Depth))
        {
            // A relocated account gets its parent through ResolveParent. Both maps then record its
            // id and the RootId it carries after the call, so planned children at greater depth
            // can find it.
            if (planned.Relocated)
            {
                var account = await AccountRepository.GetAsync(planned.Existing.Id);
                var relocated = await AccountManager.RelocateAsync(
                    account,
                    planned.Code,
                    planned.EnglishName,
                    planned.ArabicName,
                    ResolveParent(idByCode, planned),
                    planned.IsPostable);
                if (relocated.IsFailed)
                {
                    // The error is thrown rather than returned so that the exception leaves the
                    // unit of work and the accounts already written in this run are discarded with
                    // it.
                    throw new UserFriendlyException(relocated.Errors[0].Message);
                }

                idByCode[planned.Code] = account.Id;
                rootIdByCode[planned.Code] = account.RootId;
                continue;
            }

            if (planned.Existing is not null)
            {
                // Same account, same place, but possibly a rename or a change
                // of whether it accepts entries.
                var account = await AccountRepository.GetAsync(planned.Existing.Id);
                // Both maps are filled before the no-change shortcut, so an untouched account can
                // still serve as parent or root source for new rows.
                idByCode[planned.Code] = account.Id;
                rootIdByCode[planned.Code] = account.RootId;
                if (!planned.NameChanged && !planned.PostableChanged)
                {
                    continue;
                }

                // This check runs only when the flag itself changes. A rename alone never reaches
                // it.
                if (planned.PostableChanged)
                {
                    await EnsurePostableChangeAllowedAsync(account, planned.IsPostable);
                }

                // The current ParentId is passed back unchanged, so this path renames an account
                // or flips its flag but never moves it.
                account.ApplyImportedValues(
                    planned.ArabicName,
                    planned.EnglishName,
                    account.ParentId,
                    planned.IsPostable);
                await AccountRepository.UpdateAsync(account);
                continue;
            }

            // A parent created or carried earlier in this run wins over the
            // one the plan resolved.
            Guid? parentId = null;
            if (planned.ParentCode is not null)
            {
                parentId = idByCode.TryGetValue(planned.ParentCode, out var resolvedParent)
                    ? resolvedParent
                    : planned.ParentAccountId;
                // A row that names a parent code resolving to no id at all stops the whole import.
                if (parentId is null)
                {
                    throw new UserFriendlyException(Localizer["CoaIssue:ParentRejected"]);
                }
            }

            // A new account always starts with a zero balance and the single currency loaded
            // above.
            var entity = AccountEntity.Create(new CreateAccountArgs
            {
                Id = GuidGenerator.Create(),
                Code = planned.Code,
                ParentId = parentId,
                ArabicName = planned.ArabicName,
                EnglishName = planned.EnglishName,
                DefaultType = planned.DefaultType,
                AccountType = planned.AccountType,
                Balance = 0,
                IsPostable = planned.IsPostable,
                CurrencyCode = currency.Code,
                CurrencyId = currency.Id,
                CurrencyName = currency.Name
            });

            // A root is its own root. Everything else inherits it.
            var rootId = entity.Id;
            if (parentId is not null)
            {
                // For example, a row whose parent "11" was created earlier in this run finds "11"
                // in rootIdByCode. A parent that exists only in the database is loaded to read its
                // RootId.
                rootId = rootIdByCode.TryGetValue(planned.ParentCode!, out var parentRoot)
                    ? parentRoot
                    : (await AccountRepository.GetAsync(parentId.Value)).RootId;
            }

            // The root and depth are set before ValidateCreateAsync receives the entity, so the
            // guard sees the account at its place in the tree.
            entity.ApplyHierarchy(rootId, planned.Depth);

            // The final gate the interactive flow passes through.
            var createGuard = await ChangeGuard.ValidateCreateAsync(entity, false);
            if (createGuard.IsFailed)
            {
                throw new UserFriendlyException(createGuard.Errors[0].Message);
            }

            await AccountRepository.InsertAsync(entity, autoSave: true);
            // The new account is recorded under its code, so deeper rows in later iterations pick
            // it up as their parent.
            idByCode[planned.Code] = entity.Id;
            rootIdByCode[planned.Code] = rootId;
        }

        // The park goes in after every planned account is resolved.
        if (plan.ParkCandidates.Count > 0)
        {
            await ParkCandidatesAsync(plan, currency);
        }

        // Onto whatever now holds each code — carried or newly created.
        await AttachRolesAsync(plan, idByCode);

        return Result.Ok(report).ToResultDto();
    }

    /// <summary>
    /// Moves the accounts the file left without a home under a park root —
    /// one per account type, created when it does not exist yet. Nothing is
    /// deleted.
    /// </summary>
    private async Task ParkCandidatesAsync(CoaImportPlan plan, CurrencyEntity currency)
    {
        // The park roots are found by their catalog identifiers and loaded once. Roots created
        // below are added to this list.
        var identifiers = CoaParkCatalog.AllIdentifiers.ToList();
        var roots = await (await AccountRepository.GetQueryableAsync())
            .Where(a => a.Identifier != null && identifiers.Contains(a.Identifier))
            .ToListAsync();
        // Every code the plan uses is reserved, so a new park root cannot take a code the file
        // assigns. NextParkCodeAsync also adds each code it hands out, so two park roots created
        // in one run never share a code.
        var reservedCodes = new HashSet<string>(
            plan.Accounts.Select(a => a.Code),
            StringComparer.OrdinalIgnoreCase);

        // Candidates are grouped by account type, and each type has its own park root.
        foreach (var group in plan.ParkCandidates.GroupBy(c => c.AccountType))
        {
            var identifier = CoaParkCatalog.IdentifierOf(group.Key);
            var root = roots.FirstOrDefault(r => r.Identifier == identifier);

            if (root is null)
            {
                // The park root is a heading on the first free four-digit code.
                var code = await NextParkCodeAsync(reservedCodes);
                // The same localised text is used as both the Arabic and the English name of the
                // root.
                var name = Localizer[CoaParkCatalog.NameKeyOf(group.Key)].Value;
                var created = AccountEntity.Create(new CreateAccountArgs
                {
                    Id = GuidGenerator.Create(),
                    Code = code,
                    ParentId = null,
                    ArabicName = name,
                    EnglishName = name,
                    DefaultType = CoaParkCatalog.NatureOf(group.Key),
                    AccountType = group.Key,
                    Balance = 0,
                    IsPostable = false,
                    CurrencyCode = currency.Code,
                    CurrencyId = currency.Id,
                    CurrencyName = currency.Name
                });
                // Later imports and CloseParkedAccountsAsync find this root again through the
                // identifier set here.
                created.UpdateIdentifier(identifier);

                var result = await AccountManager.CreateAsync(created, false);
                if (result.IsFailed)
                {
                    throw new UserFriendlyException(result.Errors[0].Message);
                }

                root = created;
                roots.Add(root);
            }

            // Only the topmost candidate of each line reaches this loop (see
            // HasCandidateAncestor). Each one is loaded as a tracked entity before it is handed to
            // ParkAsync.
            foreach (var candidate in group)
            {
                var account = await AccountRepository.GetAsync(candidate.Id);
                var parked = await AccountManager.ParkAsync(root, account);
                if (parked.IsFailed)
                {
                    throw new UserFriendlyException(parked.Errors[0].Message);
                }
            }
        }
    }

    /// <summary>
    /// Tries "0000" through "9999" in order, skipping reserved codes and codes any account already
    /// carries. For example, with "0000" and "0001" taken it returns "0002" and reserves it. Once
    /// all 10,000 codes are taken it throws.
    /// </summary>
    private async Task<string> NextParkCodeAsync(HashSet<string> reservedCodes)
    {
        for (var number = 0; number < 10000; number++)
        {
            var code = number.ToString("D4");
            if (reservedCodes.Contains(code)) continue;
            if (await AccountRepository.AnyAsync(a => a.Code == code)) continue;

            reservedCodes.Add(code);
            return code;
        }

        throw new UserFriendlyException(Localizer["CoaParkCodeExhausted"]);
    }

    /// <summary>
    /// Returns null for a root row. Otherwise it prefers the id recorded earlier in this run, falls
    /// back to the parent id the plan resolved, and throws when neither exists.
    /// </summary>
    private Guid? ResolveParent(Dictionary<string, Guid> idByCode, CoaPlannedAccount planned)
    {
        if (planned.ParentCode is null) return null;

        // A parent created or carried earlier in this run wins (see above).
        var parentId = idByCode.TryGetValue(planned.ParentCode, out var resolved)
            ? resolved
            : planned.ParentAccountId;
        if (parentId is null)
        {
            throw new UserFriendlyException(Localizer["CoaIssue:ParentRejected"]);
        }

        return parentId;
    }

    /// <summary>
    /// A change of whether an account accepts entries is refused when it would
    /// strand children, history, or a role that needs a postable account.
    /// </summary>
    private async Task EnsurePostableChangeAllowedAsync(AccountEntity account, bool makePostable)
    {
        // An account may not become postable while any account still names it as parent.
        if (makePostable)
        {
            var hasChildren = await AccountRepository.AnyAsync(a => a.ParentId == account.Id);
            if (hasChildren)
            {
                throw new UserFriendlyException(Localizer["CoaIssue:PostableHasChildren"]);
            }

            return;
        }

        // Only an account without history may stop accepting entries.
        var hasJournals = await (await JournalRepository.GetQueryableAsync())
            .AnyAsync(j => j.AccountId == account.Id);
        // A zero balance is not enough on its own: any journal line against the account also
        // counts as history.
        if (hasJournals || account.Balance != 0)
        {
            throw new UserFriendlyException(Localizer["CoaIssue:HeadingHasHistory"]);
        }

        // A heading may keep a role only if that role is a sub-ledger parent. A plain posting role
        // on an account that is about to stop accepting entries is refused.
        var role = AccountRoleCatalog.Find(account.Identifier);
        if (role is not null && !role.IsSubLedgerParent)
        {
            throw new UserFriendlyException(Localizer["CoaIssue:HeadingHoldsRole"]);
        }
    }

    /// <summary>
    /// Runs after every account in the plan has its final code and parent.
    /// Identity is resolved by the resolver; activation here, because holding
    /// a role makes an account part of the live system.
    /// </summary>
    private async Task AttachRolesAsync(CoaImportPlan plan, Dictionary<string, Guid> idByCode)
    {
        // The sub-ledger root ids are fetched once and reused for every role row below.
        var subLedgerRootIds = await AccountTreeBuilder.GetSubLedgerRootIdsAsync(AccountRepository);

        // Only rows that carry an identifier are visited. Each one runs the same gates as the
        // preview, checked here against the stored entity rather than the planned values.
        foreach (var planned in plan.Accounts.Where(a => a.Identifier is not null))
        {
            var role = AccountRoleCatalog.Find(planned.Identifier);
            if (role is null)
            {
                throw new UserFriendlyException(Localizer["CoaIssue:UnknownRole"]);
            }

            // ImportAsync records every planned code in idByCode, so a miss here means the row was
            // never written.
            if (!idByCode.TryGetValue(planned.Code, out var targetId))
            {
                throw new UserFriendlyException(Localizer["CoaIssue:RoleTargetMissing"]);
            }

            var target = await AccountRepository.GetAsync(targetId);
            // A target that already holds the role is skipped, so importing the same file again
            // changes no roles.
            if (target.Identifier == role.Identifier)
            {
                continue;
            }

            // Any other identifier on the target blocks, because an account carries at most one
            // identifier.
            if (target.Identifier is not null)
            {
                throw new UserFriendlyException(Localizer["CoaIssue:RoleConflict"]);
            }

            if (target.DefaultType != role.Nature)
            {
                throw new UserFriendlyException(Localizer["CoaIssue:NatureMismatch"]);
            }

            if (!role.IsSubLedgerParent && !target.IsPostable)
            {
                throw new UserFriendlyException(Localizer["CoaIssue:NotPostable"]);
            }

            if (await AccountTreeBuilder.IsUnderSubLedgerAsync(AccountRepository, target, subLedgerRootIds, false))
            {
                throw new UserFriendlyException(Localizer["CoaIssue:RoleUnderSubLedger"]);
            }

            // The identifier is what the posting code keys on, so the one
            // account that used to carry the role has to let it go in the
            // same breath — and only if it holds no history of its own.
            var current = await AccountRepository.FirstOrDefaultAsync(
                a => a.Identifier == role.Identifier);
            // Only a different account that holds the role has to give it up. It may do so only if
            // it has no journals and a zero balance.
            if (current is not null && current.Id != target.Id)
            {
                var hasJournals = await (await JournalRepository.GetQueryableAsync())
                    .AnyAsync(j => j.AccountId == current.Id);
                if (hasJournals || current.Balance != 0)
                {
                    throw new UserFriendlyException(Localizer["CoaIssue:RoleHasHistory"]);
                }

                // The old holder is cleared and saved before the target receives the identifier,
                // so at no point in this loop do two accounts carry it.
                current.UpdateIdentifier(null);
                await AccountRepository.UpdateAsync(current);
            }

            target.UpdateIdentifier(role.Identifier);
            await AccountRepository.UpdateAsync(target);
        }
    }

    /// <summary>
    /// The chart as it stands now: every account, with the machine and park
    /// subtrees set apart and the accounts the import can match indexed by id
    /// and by code, together with what other modules refer to.
    /// </summary>
    private async Task<CoaExistingChart> LoadExistingChartAsync()
    {
        // The snapshot is loaded without tracking. ImportAsync therefore loads tracked entities
        // again through GetAsync before it changes anything.
        var accountQueryable = await AccountRepository.GetQueryableAsync();
        var all = await accountQueryable.AsNoTracking().ToListAsync();
        var byId = all.ToDictionary(a => a.Id);
        // childrenOf maps each parent id to its child ids. It is built once and shared by the
        // subtree walks and by Height.
        var childrenOf = all.Where(a => a.ParentId.HasValue)
            .GroupBy(a => a.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(a => a.Id).ToList());

        // Park roots are found by identifier alone, wherever they sit in the tree.
        var parkRoots = all.Where(a => CoaParkCatalog.IsParkIdentifier(a.Identifier)).ToList();

        // The machine is taken with its roots, the park without: what sits
        // beneath a park root is parked, the root itself is infrastructure.
        var machine = CollectSubtrees(all.Where(a => IsMachineRoot(a, byId)).Select(a => a.Id),
            childrenOf, includeRoots: true);
        var parked = CollectSubtrees(parkRoots.Select(a => a.Id), childrenOf, includeRoots: false);

        var chart = new CoaExistingChart
        {
            MachineAccountIds = machine,
            MachineCodes = new HashSet<string>(
                all.Where(a => machine.Contains(a.Id)).Select(a => a.Code),
                StringComparer.OrdinalIgnoreCase),
            ParkRootCodes = new HashSet<string>(
                parkRoots.Select(a => a.Code),
                StringComparer.OrdinalIgnoreCase),
            ParkedAccountIds = parked,
            OpenParkedCount = all.Count(a => parked.Contains(a.Id) && a.IsPostable)
        };

        // Only machine accounts and park roots are excluded, so parked accounts remain matchable
        // and appear in ById and ByCode like any other account.
        var matchable = all
            .Where(a => !machine.Contains(a.Id) && !parkRoots.Contains(a))
            .ToList();

        // Memoised so a deep chart is not walked again for every account.
        var heights = new Dictionary<Guid, int>();
        int Height(Guid id)
        {
            if (heights.TryGetValue(id, out var known)) return known;
            var height = 0;
            // Writing 0 before recursing ends the recursion if a parent chain ever loops back to
            // this id. For example, a leaf has height 0, and a heading whose deepest chain of
            // descendants is two levels long has height 2.
            heights[id] = 0;
            if (childrenOf.TryGetValue(id, out var children))
            {
                foreach (var child in children)
                    height = Math.Max(height, Height(child) + 1);
            }
            heights[id] = height;
            return height;
        }

        // Which accounts hold journals is asked once for the whole chart, not
        // once per account.
        var matchableIds = matchable.Select(a => a.Id).ToList();
        var journalQueryable = await JournalRepository.GetQueryableAsync();
        // Contains over the id list becomes a single SQL IN query in EF Core, and Distinct keeps
        // each account id once.
        var journaledIds = await journalQueryable
            .Where(j => matchableIds.Contains(j.AccountId))
            .Select(j => j.AccountId)
            .Distinct()
            .ToListAsync();
        var journaled = new HashSet<Guid>(journaledIds);

        // Codes are grouped ignoring case, so "A10" and "a10" held by two accounts make one
        // ambiguous code.
        foreach (var group in matchable.GroupBy(a => a.Code, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() > 1) chart.AmbiguousCodes.Add(group.Key);

            foreach (var account in group)
            {
                // An account with no entry in childrenOf gets an empty list, so both child flags
                // come out false.
                var children = childrenOf.TryGetValue(account.Id, out var c) ? c : [];
                var existing = new CoaExistingAccount
                {
                    Id = account.Id,
                    Code = account.Code,
                    ParentId = account.ParentId,
                    ParentCode = account.ParentId.HasValue
                        && byId.TryGetValue(account.ParentId.Value, out var parent)
                            ? parent.Code
                            : null,
                    RootId = account.RootId,
                    Depth = account.Depth,
                    AccountType = account.AccountType,
                    DefaultType = account.DefaultType,
                    ArabicName = account.ArabicName,
                    EnglishName = account.EnglishName,
                    IsPostable = account.IsPostable,
                    Identifier = account.Identifier,
                    Balance = account.Balance,
                    HasJournals = journaled.Contains(account.Id),
                    HasMachineChildren = children.Any(machine.Contains),
                    HasHandMadeChildren = children.Any(id => !machine.Contains(id)),
                    Height = Height(account.Id)
                };

                // Every matchable account goes into ById, including those whose code is ambiguous.
                chart.ById[account.Id] = existing;

                // A code only matches when exactly one account carries it.
                if (group.Count() == 1) chart.ByCode[account.Code] = existing;
            }
        }

        // Every module that keeps a reference to an account reports it
        // through a contributor; with none registered the list stays empty.
        var referenced = new List<CoaReferencedAccount>();
        foreach (var contributor in ReferencedAccountsContributors)
        {
            referenced.AddRange(await contributor.GetReferencedAccountsAsync());
        }

        chart.ReferencedAccounts = referenced;
        // The id set lets AddParkCandidates test each account with a single lookup.
        chart.ReferencedAccountIds = chart.ReferencedAccounts.Select(r => r.AccountId).ToHashSet();

        return chart;
    }

    /// <summary>
    /// A machine root carries an identifier that is neither a role nor a park,
    /// and sits under a parent that carries a non-park identifier.
    /// </summary>
    private static bool IsMachineRoot(AccountEntity account, Dictionary<Guid, AccountEntity> byId)
    {
        // For example, an account with an unlisted identifier whose parent carries a role
        // identifier is a machine root. The same account directly under a park root, or at the top
        // of the tree, is not.
        if (account.Identifier is null
            || AccountRoleCatalog.Find(account.Identifier) is not null
            || CoaParkCatalog.IsParkIdentifier(account.Identifier))
        {
            return false;
        }

        if (account.ParentId is null || !byId.TryGetValue(account.ParentId.Value, out var parent))
        {
            return false;
        }

        return parent.Identifier is not null
            && !CoaParkCatalog.IsParkIdentifier(parent.Identifier);
    }

    /// <summary>
    /// Breadth-first walk. With includeRoots false the walk starts from the roots' children, so the
    /// roots stay out of the result. result.Add returns false for an id already seen, which skips
    /// duplicates and stops a looping chain.
    /// </summary>
    private static HashSet<Guid> CollectSubtrees(
            IEnumerable<Guid> roots,
            Dictionary<Guid, List<Guid>> childrenOf,
            bool includeRoots)
    {
        var result = new HashSet<Guid>();
        var frontier = new Queue<Guid>();
        foreach (var root in roots)
        {
            if (includeRoots) frontier.Enqueue(root);
            else if (childrenOf.TryGetValue(root, out var children))
                children.ForEach(frontier.Enqueue);
        }

        while (frontier.Count > 0)
        {
            var id = frontier.Dequeue();
            if (!result.Add(id)) continue;
            if (childrenOf.TryGetValue(id, out var kids))
                kids.ForEach(frontier.Enqueue);
        }

        return result;
    }

    /// <summary>
    /// Closes the accounts beneath the park roots. Refused while any of them
    /// carries a balance; otherwise every one that still accepts entries stops
    /// doing so. Nothing is deleted. Returns how many accounts lie beneath the
    /// park.
    /// </summary>
    public async Task<ResultDto<int>> CloseParkedAccountsAsync()
    {
        // The park roots are found by identifier, just as in ParkCandidatesAsync.
        var identifiers = CoaParkCatalog.AllIdentifiers.ToList();
        var parkRootIds = await (await AccountRepository.GetQueryableAsync())
            .Where(a => a.Identifier != null && identifiers.Contains(a.Identifier))
            .Select(a => a.Id)
            .ToListAsync();

        // With no park root there is nothing to close, and the count is 0.
        if (parkRootIds.Count == 0)
        {
            return Result.Ok(0).ToResultDto();
        }

        // Parked subtrees only — nothing else moves. One level per query.
        var all = new List<ParkedRow>();
        // Each pass queries the children of the previous level, so parked accounts n levels deep
        // need n queries, and an empty level ends the loop. For example, a park root with two
        // parked accounts, one of which has a child, yields two rows, then one row, then an empty
        // query, for a count of 3.
        var frontier = parkRootIds;
        while (frontier.Count > 0)
        {
            var level = await (await AccountRepository.GetQueryableAsync())
                .Where(a => a.ParentId.HasValue && frontier.Contains(a.ParentId.Value))
                .Select(a => new ParkedRow
                {
                    Id = a.Id,
                    Code = a.Code,
                    ArabicName = a.ArabicName,
                    EnglishName = a.EnglishName,
                    Balance = a.Balance,
                    IsPostable = a.IsPostable
                })
                .ToListAsync();

            if (level.Count == 0) break;

            all.AddRange(level);
            frontier = level.Select(a => a.Id).ToList();
        }

        // A single non-zero balance anywhere under the park blocks the whole call before anything
        // changes. The message lists the code and display name of each blocking account.
        var blocked = all.Where(a => a.Balance != 0).ToList();
        if (blocked.Count > 0)
        {
            var names = string.Join(", ",
                blocked.Select(a => $"{a.Code} {DisplayName(a.ArabicName, a.EnglishName)}"));
            return Result.Fail<int>(Localizer["CoaParkBalanceNotZeroAccounts", names]).ToResultDto();
        }

        // Headings and already closed accounts are left as they are. Only accounts that still
        // accept entries are switched off.
        foreach (var account in all.Where(a => a.IsPostable))
        {
            var entity = await AccountRepository.GetAsync(account.Id);
            entity.SetPostable(false);
            await AccountRepository.UpdateAsync(entity);
        }

        // The count covers every account under the park, headings and already closed accounts
        // included, not just the ones changed here.
        return Result.Ok(all.Count).ToResultDto();
    }

    /// <summary>
    /// A projection, so each level's query reads only these columns instead of whole entities.
    /// </summary>
    private sealed class ParkedRow
    {
        public Guid Id { get; set; }

        public string? Code { get; set; }

        public string? ArabicName { get; set; }

        public string? EnglishName { get; set; }

        public decimal Balance { get; set; }

        public bool IsPostable { get; set; }
    }

    /// <summary>
    /// Shared by ValidateAsync and ImportAsync. It fails only for a missing file, an empty workbook
    /// or a missing sheet; every other problem with the file reaches the caller as an issue inside
    /// the report.
    /// </summary>
    private async Task<Result<(CoaImportPlan Plan, CoaImportReportDto Report)>> BuildReportAsync(
        IRemoteStreamContent file,
        string inputJson)
    {
        if (file is null)
        {
            return Result.Fail<(CoaImportPlan, CoaImportReportDto)>(
                Localizer["CoaImportNoFile"].Value);
        }

        // Blank input and a JSON null literal both fall back to a default input. Null lists become
        // empty, so the planner receives non-null Roots and ContraCodes.
        var input = string.IsNullOrWhiteSpace(inputJson)
            ? new CoaImportInput()
            : JsonSerializer.Deserialize<CoaImportInput>(inputJson, InputJsonOptions)
              ?? new CoaImportInput();
        input.Roots ??= [];
        input.ContraCodes ??= [];

        List<CoaParsedRow> rows;
        string? parseError;
        await using (var stream = file.GetStream())
        {
            // The upload is copied into a MemoryStream and rewound, so the parser reads a seekable
            // stream from position 0 whatever the upload stream supports.
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            buffer.Position = 0;
            rows = CoaWorkbookParser.Parse(buffer, out parseError);
        }

        // Only these two parser error values become failures here.
        if (parseError == "EmptyFile")
        {
            return Result.Fail<(CoaImportPlan, CoaImportReportDto)>(Localizer["CoaImportEmptyFile"].Value);
        }

        if (parseError == "SheetNotFound")
        {
            return Result.Fail<(CoaImportPlan, CoaImportReportDto)>(Localizer["CoaImportSheetNotFound"].Value);
        }

        // The chart is loaded only after the file parses, so an empty file or a missing sheet
        // costs no database query.
        var existing = await LoadExistingChartAsync();
        var plan = CoaImportPlanner.Build(rows, input, existing);
        var report = await DescribeAsync(plan, existing, input);
        return Result.Ok((plan, report));
    }

    /// <summary>
    /// Builds the counts first, then appends issues in a fixed order: the planner's own issues, the
    /// depth limit, shape warnings, role checks, references and parking. CanImport is set last, so
    /// every blocking issue from any step is counted.
    /// </summary>
    private async Task<CoaImportReportDto> DescribeAsync(
        CoaImportPlan plan,
        CoaExistingChart existing,
        CoaImportInput input)
    {
        // Depth is zero-based, so the number of levels is the maximum depth plus one. A deepest
        // depth of 4 needs 5 levels and passes; a depth of 5 needs 6 and blocks.
        var levelsRequired = plan.Accounts.Count == 0
            ? 0
            : plan.Accounts.Max(a => a.Depth) + 1;

        // childCounts holds, for each code, how many plan rows name it as parent, compared
        // ignoring case.
        var childCounts = plan.Accounts
            .Where(a => a.ParentCode is not null)
            .GroupBy(a => a.ParentCode!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // An account counts as having children if any plan row names it as parent or if its
        // existing account reports children.
        static bool HasChildren(Dictionary<string, int> counts, CoaPlannedAccount a) =>
            counts.ContainsKey(a.Code) || a.Existing?.HasChildren == true;

        // Existing accounts are split between WillUpdate and WillKeep by Changed, and every new
        // account counts under WillCreate.
        var report = new CoaImportReportDto
        {
            RowsRead = plan.RowsRead,
            RowsAccepted = plan.Accounts.Count,
            RowsRejected = plan.RowsRejected,
            RootCount = plan.Accounts.Count(a => a.ParentCode is null),
            LevelsRequired = levelsRequired,
            LevelsAllowed = MaxLevels,
            WillCreate = plan.Accounts.Count(a => a.Existing is null),
            WillUpdate = plan.Accounts.Count(a => a.Existing is not null && a.Changed),
            WillKeep = plan.Accounts.Count(a => a.Existing is not null && !a.Changed),
            PostableWithChildren = plan.Accounts.Count(a => a.IsPostable && HasChildren(childCounts, a)),
            HeadingsWithoutChildren = plan.Accounts.Count(a => !a.IsPostable && !HasChildren(childCounts, a)),
            Issues = [.. plan.Issues]
        };

        if (levelsRequired > MaxLevels)
        {
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = 0,
                Severity = CoaIssueSeverityEnum.Blocking,
                Message = "LevelsExceedLimit"
            });
        }

        // The shape findings below are warnings only and never affect CanImport.
        foreach (var planned in plan.Accounts.Where(
                     a => a.IsPostable && HasChildren(childCounts, a)))
        {
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = planned.RowNumber,
                Code = planned.Code,
                Severity = CoaIssueSeverityEnum.Warning,
                Message = "PostableWithChildren"
            });
        }

        foreach (var planned in plan.Accounts.Where(
                     a => !a.IsPostable && !HasChildren(childCounts, a)))
        {
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = planned.RowNumber,
                Code = planned.Code,
                Severity = CoaIssueSeverityEnum.Warning,
                Message = "HeadingWithoutChildren"
            });
        }

        report.RoleTargets = await BuildRoleTargetsAsync(plan);

        // Each blocked role target becomes a blocking issue whose message is the target's reason.
        foreach (var blocked in report.RoleTargets.Where(t => t.Blocked))
        {
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = 0,
                Code = blocked.Code,
                Severity = CoaIssueSeverityEnum.Blocking,
                Message = blocked.BlockedReason!
            });
        }

        // A code handed over with its account counts as that account being
        // relocated, not as a role moving.
        var relocatedCodes = new HashSet<string>(
            plan.Accounts.Where(a => a.Relocated).Select(a => a.Code),
            StringComparer.OrdinalIgnoreCase);

        // A role moving counts as kept from the tally's point of view, but it
        // is the consequence the operator most needs to see.
        foreach (var moving in report.RoleTargets.Where(
                     t => !t.Blocked && !relocatedCodes.Contains(t.Code)
                          && t.CurrentCode is not null
                          && !string.Equals(t.CurrentCode, t.Code, StringComparison.OrdinalIgnoreCase)))
        {
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = 0,
                Code = moving.Code,
                Severity = CoaIssueSeverityEnum.Warning,
                Message = "RoleMoves"
            });
        }

        // Changed is always true for a new account, so the preview marks every created row as a
        // change.
        report.Preview = plan.Accounts.Select(a => new CoaImportPreviewNodeDto
        {
            Code = a.Code,
            PreviousCode = a.PreviousCode,
            ParentCode = a.ParentCode,
            ArabicName = a.ArabicName,
            EnglishName = a.EnglishName,
            Depth = a.Depth,
            IsPostable = a.IsPostable,
            AccountType = a.AccountType,
            DefaultType = a.DefaultType,
            Identifier = a.Identifier,
            ExistsAlready = a.Existing is not null,
            Relocated = a.Relocated,
            Changed = a.Existing is null || a.Changed
        }).ToList();

        report.Relocations = plan.Accounts.Where(a => a.Relocated).Select(a =>
            new CoaRelocationDto
            {
                PreviousCode = a.PreviousCode,
                Code = a.Code,
                Name = DisplayName(a.ArabicName, a.EnglishName),
                Identifier = a.Identifier
            }).ToList();

        // An account another module still refers to must not be left out of
        // the file.
        AddReferencedAccountIssues(plan, existing, report);

        // An account another module refers to by its code cannot be moved to
        // a different code.
        AddCodeReferenceIssues(plan, existing, report);

        // The park is part of the same preview as everything else the file
        // does, so it is costed before commit rather than discovered after.
        AddParkCandidates(plan, existing, input, report);
        // The count of parked accounts that still accept entries comes from the snapshot, not from
        // this file.
        report.OpenParkedCount = existing.OpenParkedCount;

        // One blocking issue from any step above is enough to refuse the import.
        report.CanImport = !report.Issues.Any(i => i.Severity == CoaIssueSeverityEnum.Blocking);
        return report;
    }

    /// <summary>
    /// Blocks the import for each referenced account the plan neither keeps nor relocates and that
    /// no relocated ancestor carries along. All references to one account become one issue listing
    /// its distinct non-blank reasons; reasons "A", "A" and a blank one give just "A".
    /// </summary>
    private void AddReferencedAccountIssues(
        CoaImportPlan plan,
        CoaExistingChart existing,
        CoaImportReportDto report)
    {
        var referenced = existing.ReferencedAccounts;
        if (referenced.Count == 0) return;

        var usedIds = new HashSet<Guid>(
            plan.Accounts.Where(a => a.Existing is not null).Select(a => a.Existing!.Id));
        var relocatedIds = new HashSet<Guid>(
            plan.Accounts.Where(a => a.Relocated).Select(a => a.Existing!.Id));

        foreach (var group in referenced.GroupBy(r => r.AccountId))
        {
            if (usedIds.Contains(group.Key) || relocatedIds.Contains(group.Key)) continue;
            // A referenced id missing from ById, such as a machine account or a park root, is not
            // checked here.
            if (!existing.ById.TryGetValue(group.Key, out var account)) continue;

            // It travels with a relocated ancestor.
            if (IsUnderRelocated(account, existing, relocatedIds)) continue;

            var references = string.Join(", ", group
                .Select(r => r.Reason)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct());
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = 0,
                Code = account.Code,
                Severity = CoaIssueSeverityEnum.Blocking,
                Message = Localizer["CoaIssue:ReferencedAccount", references].Value
            });
        }
    }

    /// <summary>
    /// Only references made by code count. A relocation that keeps the same code, ignoring case,
    /// passes: "1101" moving to "1101" under another parent is allowed, while "1101" moving to
    /// "1201" blocks.
    /// </summary>
    private void AddCodeReferenceIssues(
        CoaImportPlan plan,
        CoaExistingChart existing,
        CoaImportReportDto report)
    {
        var byCode = existing.ReferencedAccounts
            .Where(r => r.ByCode)
            .GroupBy(r => r.AccountId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var planned in plan.Accounts.Where(
                     a => a.Relocated
                          && byCode.ContainsKey(a.Existing!.Id)
                          && !string.Equals(a.Code, a.Existing.Code, StringComparison.OrdinalIgnoreCase)))
        {
            var references = string.Join(", ",
                byCode[planned.Existing!.Id].Select(r => r.Reason).Distinct());
            report.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = planned.RowNumber,
                Code = planned.Code,
                Severity = CoaIssueSeverityEnum.Blocking,
                Message = Localizer["CoaIssue:RelocatedAccountReferencedByCode",
                    planned.Existing.Code, references].Value
            });
        }
    }

    /// <summary>
    /// When the operator asks for it, existing accounts the file leaves out
    /// are parked rather than deleted. Referenced, already parked and
    /// sub-ledger accounts, and those that move with a relocated ancestor,
    /// stay where they are.
    /// </summary>
    private static void AddParkCandidates(
        CoaImportPlan plan,
        CoaExistingChart existing,
        CoaImportInput input,
        CoaImportReportDto report)
    {
        // Parking is opt-in. Null input, or a flag that is false or missing, leaves ParkCandidates
        // empty.
        if (input?.ParkUnmappedOldAccounts != true) return;

        // keptIds holds the existing accounts the plan uses, whether they stay in place or are
        // relocated.
        var keptIds = new HashSet<Guid>(
            plan.Accounts.Where(a => a.Existing is not null).Select(a => a.Existing!.Id));
        var relocatedIds = new HashSet<Guid>(
            plan.Accounts.Where(a => a.Relocated).Select(a => a.Existing!.Id));
        // These are the codes that new rows name as parent. An existing account carrying one of
        // them keeps its line alive even though the file does not list it.
        var newChildParentCodes = new HashSet<string>(
            plan.Accounts.Where(a => a.Existing is null && a.ParentCode is not null)
                .Select(a => a.ParentCode!),
            StringComparer.OrdinalIgnoreCase);
        // The map is rebuilt from ById, so only matchable accounts appear in these child lists.
        var childrenOf = existing.ById.Values
            .Where(a => a.ParentId.HasValue)
            .GroupBy(a => a.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(a => a.Id).ToList());

        var candidates = new HashSet<Guid>();
        // Each candidate must pass every filter in turn; the first filter it fails keeps it in
        // place.
        foreach (var account in existing.ById.Values)
        {
            if (keptIds.Contains(account.Id) || !IsParkCandidateIdentity(account)) continue;

            // An account another module refers to is never parked.
            if (existing.ReferencedAccountIds.Contains(account.Id)) continue;
            if (existing.ParkedAccountIds.Contains(account.Id)) continue;
            if (IsUnderRelocated(account, existing, relocatedIds)) continue;
            if (IsUnderSubLedgerRoot(account, existing)) continue;

            // An account with a surviving descendant stays in the tree.
            if (HasKeptDescendant(account, existing, childrenOf, keptIds, newChildParentCodes))
            {
                continue;
            }

            candidates.Add(account.Id);
        }

        // The second pass keeps only the topmost candidate of each line. Descendants that are
        // candidates themselves are skipped.
        foreach (var id in candidates)
        {
            var account = existing.ById[id];
            if (HasCandidateAncestor(account, existing, candidates)) continue;

            plan.ParkCandidates.Add(account);
            report.ParkedAccounts.Add(new CoaParkedAccountDto
            {
                Code = account.Code,
                Name = DisplayName(account.ArabicName, account.EnglishName),
                Reason = "CoaParkUnmappedOldAccount"
            });

            // A park root sits at level 1 and the parked account at level 2, so its subtree
            // reaches level 2 plus its Height. Height 3 reaches level 5 and passes; Height 4
            // reaches level 6 and blocks, against the same limit of 5 that DescribeAsync uses.
            if (2 + account.Height > MaxLevels)
            {
                report.Issues.Add(new CoaImportIssueDto
                {
                    RowNumber = 0,
                    Code = account.Code,
                    Severity = CoaIssueSeverityEnum.Blocking,
                    Message = "ParkWouldExceedMaxDepth"
                });
            }
        }
    }

    /// <summary>
    /// An account without an identifier, or a root whose identifier is
    /// neither a role nor a park.
    /// </summary>
    private static bool IsParkCandidateIdentity(CoaExistingAccount account) =>
        account.Identifier is null ||
        (!account.ParentId.HasValue &&
         AccountRoleCatalog.Find(account.Identifier) is null &&
         !CoaParkCatalog.IsParkIdentifier(account.Identifier));

    /// <summary>
    /// Walks down one generation per pass and tests only descendants, never the account itself. For
    /// example, an account whose grandchild is kept returns true on the second pass.
    /// </summary>
    private static bool HasKeptDescendant(
        CoaExistingAccount account,
        CoaExistingChart existing,
        Dictionary<Guid, List<Guid>> childrenOf,
        HashSet<Guid> keptIds,
        HashSet<string> newChildParentCodes)
    {
        // A descendant the file keeps, or one a new row names as its parent,
        // keeps the whole line alive.
        var frontier = new List<Guid> { account.Id };
        while (frontier.Count > 0)
        {
            // Ids without children drop out, so the loop ends after the deepest generation.
            frontier = frontier
                .Where(childrenOf.ContainsKey)
                .SelectMany(id => childrenOf[id])
                .ToList();

            foreach (var id in frontier)
            {
                if (keptIds.Contains(id)) return true;
                if (newChildParentCodes.Contains(existing.ById[id].Code)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the highest live account in a line is parked — its children come
    /// with the subtree, which preserves every parent/child relationship in
    /// what already exists.
    /// </summary>
    private static bool HasCandidateAncestor(
        CoaExistingAccount account, CoaExistingChart existing, HashSet<Guid> candidates)
    {
        var current = account;
        // Walks up at most 32 parents. An ancestor missing from ById ends the walk with false.
        for (var guard = 0; current.ParentId.HasValue && guard < 32; guard++)
        {
            if (candidates.Contains(current.ParentId.Value)) return true;
            if (!existing.ById.TryGetValue(current.ParentId.Value, out current)) return false;
        }

        return false;
    }

    /// <summary>
    /// Tests only ancestors, not the account itself, and gives up after 32 steps. The first
    /// ancestor missing from ById, such as a park root, ends the walk with false.
    /// </summary>
    private static bool IsUnderSubLedgerRoot(CoaExistingAccount account, CoaExistingChart existing)
    {
        var current = account;
        for (var guard = 0; current.ParentId.HasValue && guard < 32; guard++)
        {
            if (!existing.ById.TryGetValue(current.ParentId.Value, out current)) return false;
            if (AccountTreeBuilder.IsSubLedgerImportRoot(current.Identifier)) return true;
        }

        return false;
    }

    /// <summary>
    /// A relocated ancestor anywhere up the line counts. The account itself being relocated does
    /// not.
    /// </summary>
    private static bool IsUnderRelocated(
        CoaExistingAccount account,
        CoaExistingChart existing,
        HashSet<Guid> relocatedIds)
    {
        var current = account;
        for (var guard = 0; current.ParentId.HasValue && guard < 32; guard++)
        {
            if (relocatedIds.Contains(current.ParentId.Value)) return true;
            if (!existing.ById.TryGetValue(current.ParentId.Value, out current)) return false;
        }

        return false;
    }

    /// <summary>The Arabic name under an Arabic UI when there is one, the English name otherwise.</summary>
    private static string? DisplayName(string? arabicName, string? englishName) =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar"
        && !string.IsNullOrWhiteSpace(arabicName)
            ? arabicName
            : englishName;

    /// <summary>
    /// Checks run in a fixed order: unknown role, nature, postable, under a sub-ledger, history of
    /// the current holder, conflict. The first one that fails supplies the reason, so a target
    /// shows a single blocking reason.
    /// </summary>
    private async Task<List<CoaRoleTargetDto>> BuildRoleTargetsAsync(CoaImportPlan plan)
    {
        var targets = new List<CoaRoleTargetDto>();

        // Each role the file assigns is checked the way the import will apply
        // it, so the preview cannot promise what the commit refuses.
        foreach (var planned in plan.Accounts.Where(a => a.Identifier is not null))
        {
            var role = AccountRoleCatalog.Find(planned.Identifier);
            var target = new CoaRoleTargetDto { Identifier = planned.Identifier, Code = planned.Code };

            if (role is null)
            {
                target.Blocked = true;
                target.BlockedReason = "UnknownRole";
                targets.Add(target);
                continue;
            }

            // This runs one query per role row to find the current holder, plus a journal query
            // when that holder would have to give the role up.
            var currentQuery = await AccountRepository.GetQueryableAsync();
            var current = await currentQuery
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Identifier == role.Identifier);

            target.CurrentCode = current?.Code;

            // When the role already sits on the same existing account, nothing changes hands, so
            // the holder's history does not matter.
            var alreadyHere = current is not null
                              && planned.Existing is not null
                              && current.Id == planned.Existing.Id;
            var currentHasHistory = current is not null && !alreadyHere
                                    && (current.Balance != 0
                                        || await (await JournalRepository.GetQueryableAsync())
                                            .AnyAsync(j => j.AccountId == current.Id));

            if (planned.DefaultType != role.Nature)
            {
                target.Blocked = true;
                target.BlockedReason = "NatureMismatch";
            }
            else if (!role.IsSubLedgerParent && !planned.IsPostable)
            {
                target.Blocked = true;
                target.BlockedReason = "NotPostable";
            }
            else if (IsUnderPlannedSubLedger(plan, planned))
            {
                target.Blocked = true;
                target.BlockedReason = "RoleUnderSubLedger";
            }
            else if (currentHasHistory)
            {
                target.Blocked = true;
                target.BlockedReason = "RoleHasHistory";
            }
            else if (planned.Existing?.Identifier is not null &&
                     planned.Existing.Identifier != role.Identifier)
            {
                target.Blocked = true;
                target.BlockedReason = "RoleConflict";
            }

            targets.Add(target);
        }

        return targets;
    }

    /// <summary>
    /// True when any ancestor in the file carries a sub-ledger root
    /// identifier — the same ancestor walk the import applies when the role
    /// lands, so the preview cannot promise what the commit will refuse.
    /// </summary>
    private static bool IsUnderPlannedSubLedger(CoaImportPlan plan, CoaPlannedAccount planned)
    {
        // The lookup is rebuilt on every call, keyed by code ignoring case.
        var byCode = plan.Accounts.ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);
        var parentCode = planned.ParentCode;
        for (var guard = 0; parentCode is not null && guard < 32; guard++)
        {
            // A parent code missing from the file ends the walk with false, so ancestors that
            // exist only in the database are not considered here.
            if (!byCode.TryGetValue(parentCode, out var parent)) return false;

            if (AccountTreeBuilder.IsSubLedgerImportRoot(parent.Identifier)) return true;

            parentCode = parent.ParentCode;
        }

        return false;
    }
}
