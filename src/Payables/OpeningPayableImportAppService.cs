/*
 * Validates and imports two spreadsheets: a supplier master that is upserted into the supplier
 * directory, and an opening trade-payables register that becomes opening-balance payables. The
 * validate and import endpoints share one build pass per workbook, which parses the upload, checks
 * each row, resolves supplier codes against the directory and produces a report whose CanImport is
 * false whenever any issue has Error severity. For payables, the build also reconciles the
 * register total against the ledger balance of the trade-payables account subtree. A mismatch is
 * only a warning in the report, but the import refuses it unless Force is set. Import runs the
 * build inside a new transactional unit of work and takes posting locks. It then repeats the
 * reconciliation and the prior-import check under those locks before inserting anything, and rolls
 * back on every refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Payables;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Reporting;
using RenneVel.GeneralLedger.Suppliers;
using FluentResults;
using Melteria.Shared.Common;
using Melteria.Shared.Domain.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Payables;

/// <summary>
/// Imports a supplier master and the trade-payables opening balance from a workbook.
///
/// The two files are separate on purpose. An AP aging report says how much is owed and since
/// when, but it does not know what tax or payment method applies. The master says how each
/// supplier is settled, and the opening balance carries no tax at all — opening documents are
/// imported from the outstanding balance, not as fresh tax-bearing invoices.
///
/// Suppliers are upserted by code: an unknown code creates a master record, a known one refreshes
/// it. The opening balance refuses a document already imported for the same supplier, and a
/// ledger mismatch unless it is forced.
/// </summary>
[Authorize("GeneralLedger.Payables.ImportOpening")]
public class OpeningPayableImportAppService : GeneralLedgerAppService, IOpeningPayableImportAppService
{
    /// <summary>One cent. Anything wider means a row was dropped or one entry is on the wrong side.</summary>
    private const decimal ReconciliationTolerance = 0.01m;

    /// <summary>Conservative ceiling; a real AP report is a few hundred rows.</summary>
    private const long MaxUploadBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Checked only after the whole workbook has been parsed, so a file over this count is refused
    /// as a whole rather than truncated.
    /// </summary>
    private const int MaxUploadRows = 20000;

    /// <summary>Matches Payable.DocumentNumber. Checked here so an oversized value is reported on
    /// the row instead of aborting the import with a database error.</summary>
    private const int DocumentNumberMaxLength = 64;

    /// <summary>
    /// Injected collaborators; the payable, journal and account repositories are read for duplicate
    /// checks and reconciliation, and only the payable repository is written to.
    /// </summary>
    private readonly IRepository<PayableEntity, Guid> PayableRepository;
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly ISupplierDirectory SupplierDirectory;
    private readonly IAccountPostingLock PostingLock;
    private readonly IStringLocalizer<Localization.GeneralLedgerResource> Localizer;

    public OpeningPayableImportAppService(
        IRepository<PayableEntity, Guid> payableRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<AccountEntity, Guid> accountRepository,
        ISupplierDirectory supplierDirectory,
        IAccountPostingLock postingLock,
        IStringLocalizer<Localization.GeneralLedgerResource> localizer)
    {
        PayableRepository = payableRepository;
        JournalRepository = journalRepository;
        AccountRepository = accountRepository;
        SupplierDirectory = supplierDirectory;
        PostingLock = postingLock;
        Localizer = localizer;
    }

    public async Task<ResultDto<OpeningPayableImportReportDto>> ValidateAsync(
        IRemoteStreamContent? file,
        OpeningPayableImportOptionsDto input)
    {
        // Runs the same build as ImportAsync but opens no unit of work and takes no locks, so a
        // preview writes nothing.
        var built = await BuildAsync(file, input);
        return built.IsFailed
            ? Result.Fail<OpeningPayableImportReportDto>(built.Errors).ToResultDto()
            : Result.Ok(built.Value.Report).ToResultDto();
    }

    public async Task<ResultDto<OpeningPayableImportReportDto>> ImportAsync(
        IRemoteStreamContent? file,
        OpeningPayableImportOptionsDto input)
    {
        // Building first means nothing is written when the workbook fails.
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        // Any reads the build makes happen inside the transaction opened above, so the later steps
        // see them within the same unit of work.
        var built = await BuildAsync(file, input);

        if (built.IsFailed)
        {
            await uow.RollbackAsync();
            return Result.Fail<OpeningPayableImportReportDto>(built.Errors).ToResultDto();
        }

        var report = built.Value.Report;

        // CanImport, not "no issues". Warnings are the reconciliation review signals the import
        // was built to surface, not refusals. A mismatch is admitted as a warning and declined
        // here without Force.
        if (!report.CanImport)
        {
            await uow.RollbackAsync();
            return Result.Fail<OpeningPayableImportReportDto>(
                Localizer["OpeningPayableImportBlocked"].Value).ToResultDto();
        }

        // Checked only when the ledger balance could be read; with no trade-payables account the
        // reconciliation is "not checked" and cannot block.
        if (report.Reconciliation.LedgerBalanceAvailable && !report.Reconciliation.Matches && !input.Force)
        {
            await uow.RollbackAsync();
            return Result.Fail<OpeningPayableImportReportDto>(
                Localizer["OpeningPayableImportMismatch"].Value).ToResultDto();
        }

        // Acquiring the locks here, not in BuildAsync, keeps validation a read. Suppliers are
        // locked in a fixed order.
        await PostingLock.AcquireAsync(
            "OpeningPayableImport:" + (CurrentTenant.Id?.ToString() ?? "host"));

        // Supplier locks are requested in ascending Guid order after the tenant-wide lock, so two
        // imports that touch overlapping suppliers ask for the keys in the same sequence.
        foreach (var supplierId in built.Value.Planned.Select(p => p.Supplier.Id).Distinct().OrderBy(id => id))
            await PostingLock.AcquireAsync("OpeningPayableImport:" + supplierId);

        // The preview ran before the locks were held, so reconcile and look for prior imports again.
        var underLock = await ReconcileAsync(report.TotalAmount, input.OpeningDate!.Value.Date);
        // Uses the register total from the preview but a fresh ledger balance and a fresh sum of
        // prior opening imports, so a posting or import made between preview and lock is taken
        // into account.
        if (underLock.LedgerBalanceAvailable && !underLock.Matches && !input.Force)
        {
            await uow.RollbackAsync();
            return Result.Fail<OpeningPayableImportReportDto>(
                Localizer["OpeningPayableImportMismatch"].Value).ToResultDto();
        }

        // A concurrent import may have inserted the same supplier and document after the preview's
        // check; the first planned row that now clashes aborts the whole import.
        var existing = await ExistingOpeningDocumentsAsync(built.Value.Planned.Select(p => p.Supplier.Id).ToList());
        var clash = built.Value.Planned.FirstOrDefault(p => existing.Contains((p.Supplier.Id, p.DocumentNumber)));
        if (clash is not null)
        {
            await uow.RollbackAsync();
            return Result.Fail<OpeningPayableImportReportDto>(
                Localizer["OpeningPayableImportAlreadyExists", clash.DocumentNumber].Value).ToResultDto();
        }

        foreach (var planned in built.Value.Planned)
        {
            // Each planned row becomes one opening-balance payable dated by its invoice date,
            // which the build guarantees is present because a missing date is a blocking error.
            await PayableRepository.InsertAsync(PayableEntity.Create(new CreatePayableArgs
            {
                Id = GuidGenerator.Create(),
                Amount = planned.Amount,
                PayableDate = planned.Row.InvoiceDate!.Value,
                DueDate = planned.Row.DueDate,
                OriginType = PayableOriginEnum.OpeningBalance,
                SupplierId = planned.Supplier.Id,
                SupplierName = planned.Supplier.Name,
                DocumentNumber = planned.DocumentNumber,
                Memo = Localizer["OpeningPayableImportMemo"].Value
            }), autoSave: true);
        }

        // Set only after every insert; the report returned is the preview report with this flag
        // changed.
        report.Imported = true;
        await uow.CompleteAsync();
        return Result.Ok(report).ToResultDto();
    }

    /// <summary>
    /// Validates a supplier master workbook. Nothing is written.
    /// </summary>
    public async Task<ResultDto<SupplierImportReportDto>> ValidateSuppliersAsync(IRemoteStreamContent? file)
    {
        // Always returns Ok; row errors and a missing or unreadable file are reported through the
        // report's issues and CanImport, not as a failed result.
        var report = await BuildSuppliersAsync(file);
        return Result.Ok(report).ToResultDto();
    }

    /// <summary>
    /// Applies a validated supplier master: unknown codes are created, known codes refreshed.
    /// Nothing posts — this is configuration, not a balance.
    /// </summary>
    public async Task<ResultDto<SupplierImportReportDto>> ImportSuppliersAsync(IRemoteStreamContent? file)
    {
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        // The file is built again inside the transaction, so the rows saved are exactly the rows
        // validated here.
        var report = await BuildSuppliersAsync(file);

        if (!report.CanImport)
        {
            await uow.RollbackAsync();
            return Result.Fail<SupplierImportReportDto>(Localizer["OpeningPayableImportBlocked"].Value).ToResultDto();
        }

        // The directory owns the write.
        await SupplierDirectory.SaveAsync(
            report.Rows.Select(r => new SupplierDirectorySaveRowDto
            {
                Code = r.Code,
                Name = r.Name,
                TaxId = r.TaxId,
                IsVatRegistered = r.IsVatRegistered,
                WhtPercent = r.WhtPercent,
                PaymentMethod = r.PaymentMethod
            }).ToList());

        // Every report row is passed to SaveAsync above; CanImport guarantees none of them carries
        // an Error issue at this point.
        report.Imported = true;
        await uow.CompleteAsync();
        return Result.Ok(report).ToResultDto();
    }

    #region Build

    /// <summary>
    /// One pass serves both endpoints, so the preview and the import can never disagree about
    /// what a row means. Row issues carry a localizer key rather than a rendered message.
    /// </summary>
    private async Task<Result<Built>> BuildAsync(IRemoteStreamContent? file, OpeningPayableImportOptionsDto input)
    {
        // A null upload and one over the byte cap both come back as null, so both are reported as
        // "no file".
        var bytes = await ReadAsync(file);
        if (bytes is null)
            return Result.Fail<Built>(Localizer["OpeningPayableImportNoFile"].Value);

        List<OpeningPayableParsedRow> rows;
        string? parseError;
        using (var buffer = new MemoryStream(bytes))
        {
            rows = OpeningPayableWorkbookParser.ParseOpenItems(buffer, out parseError);
        }

        if (parseError is not null)
            return Result.Fail<Built>(ParseError(parseError));

        // The cap is applied before the opening date check, so an oversized file is refused even
        // if the date is also missing.
        if (rows.Count > MaxUploadRows)
            return Result.Fail<Built>(Localizer["OpeningPayableImportTooManyRows", MaxUploadRows].Value);

        if (!input.OpeningDate.HasValue)
            return Result.Fail<Built>(Localizer["OpeningPayableImportOpeningDateRequired"].Value);

        var openingDate = input.OpeningDate.Value.Date;

        // Codes are trimmed and de-duplicated ignoring case, so "abc " and "ABC" cost one
        // directory lookup.
        var codes = rows.Select(r => r.SupplierCode).Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // GroupBy, not ToDictionary: the directory can hold codes that differ only in letter casing.
        var suppliers = GroupBySupplierCode(await SupplierDirectory.GetByCodesAsync(codes));

        // Includes the ids of ambiguous matches too; only rows with a single match consult this
        // set.
        var imported = await ExistingOpeningDocumentsAsync(suppliers.Values.SelectMany(g => g).Select(s => s.Id).ToList());

        var report = new OpeningPayableImportReportDto { RowsRead = rows.Count };
        var planned = new List<PlannedPayable>();
        // Guards against the same supplier/document appearing twice in one aging report.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            // Copies the parser's own row errors so the checks below add to them without changing
            // the parsed row.
            var errors = new List<string>(row.Errors);
            var supplierCode = row.SupplierCode?.Trim();
            var documentNumber = row.DocumentNumber?.Trim();

            if (string.IsNullOrWhiteSpace(supplierCode)) errors.Add("MissingSupplierCode");

            if (string.IsNullOrWhiteSpace(documentNumber))
                errors.Add("MissingDocumentNumber");
            else if (documentNumber.Length > DocumentNumberMaxLength)
                errors.Add("DocumentNumberTooLong");

            // Null, zero and negative amounts all fail this pattern; for example null, 0 and -5
            // each add AmountMustBePositive.
            if (row.Amount is not > 0m) errors.Add("AmountMustBePositive");

            if (!row.InvoiceDate.HasValue) errors.Add("MissingInvoiceDate");

            // A due date before the invoice date is only a warning, so such a row can still be
            // planned and imported.
            if (row.DueDate.HasValue && row.InvoiceDate.HasValue &&
                row.DueDate.Value.Date < row.InvoiceDate.Value.Date)
                report.Issues.Add(Issue(row.RowNumber, supplierCode, OpeningImportSeverityEnum.Warning,
                    "DueDateBeforeInvoiceDate"));

            SupplierDirectoryEntryDto? supplier = null;
            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                // The dictionary ignores case, so "abc" in the file finds "ABC" in the directory;
                // two directory entries differing only in case make the row ambiguous rather than
                // picking one.
                if (!suppliers.TryGetValue(supplierCode, out var matches))
                    errors.Add("UnknownSupplierCode");
                else if (matches.Count > 1)
                    errors.Add("DuplicateSupplierCodes");
                else
                    supplier = matches[0];
            }

            if (supplier is not null && !string.IsNullOrWhiteSpace(documentNumber))
            {
                // The key is the trimmed file code plus the document number, compared ignoring
                // case, so "ABC|inv-1" and "abc|INV-1" count as the same document.
                var key = supplierCode + "|" + documentNumber;
                if (!seen.Add(key))
                    errors.Add("DuplicateDocumentInFile");
                else if (imported.Contains((supplier.Id, documentNumber)))
                    errors.Add("AlreadyImported");
            }

            // Distinct keeps one issue per error key even if the parser and this method report the
            // same key.
            foreach (var error in errors.Distinct())
                report.Issues.Add(Issue(row.RowNumber, supplierCode, OpeningImportSeverityEnum.Error, error));

            // A missing amount becomes 0 here only for display, since that row already has an
            // error. Math.Round defaults to banker's rounding, so 10.005 becomes 10.00 and 10.015
            // becomes 10.02.
            var amount = Math.Round(row.Amount.GetValueOrDefault(), 2);

            report.Rows.Add(new OpeningPayableImportRowDto
            {
                RowNumber = row.RowNumber,
                SupplierCode = supplierCode ?? string.Empty,
                SupplierName = supplier?.Name,
                DocumentNumber = documentNumber ?? string.Empty,
                InvoiceDate = row.InvoiceDate,
                DueDate = row.DueDate,
                Amount = amount
            });

            // An empty error list means the supplier code resolved to exactly one entry and the
            // document number is non-blank, which is why the null-forgiving operators hold.
            if (errors.Count == 0)
                planned.Add(new PlannedPayable { Row = row, Supplier = supplier!, DocumentNumber = documentNumber!, Amount = amount });
        }

        // This file-level issue has no row number or code, and its Error severity forces CanImport
        // to false for an empty sheet.
        if (rows.Count == 0)
            report.Issues.Add(new OpeningImportIssueDto
            {
                Severity = OpeningImportSeverityEnum.Error,
                Message = "NoRows"
            });

        report.PayableCount = planned.Count;

        // Counts distinct directory ids among planned rows, so rows whose file codes differ only
        // in case count once.
        report.SupplierCount = planned.Select(p => p.Supplier.Id).Distinct().Count();
        report.TotalAmount = Math.Round(planned.Sum(p => p.Amount), 2);

        report.Reconciliation = await ReconcileAsync(report.TotalAmount, openingDate);
        // Per-supplier subtotals use the directory's code as the group key and are sorted ignoring
        // case, letting finance compare each supplier against its own aging line.
        report.Reconciliation.Suppliers = planned
            .GroupBy(p => p.Supplier.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => new OpeningPayableSupplierTotalDto
            {
                SupplierCode = g.Key,
                SupplierName = g.First().Supplier.Name,
                PayableCount = g.Count(),
                Amount = Math.Round(g.Sum(p => p.Amount), 2)
            })
            .OrderBy(s => s.SupplierCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Row number 0 and no code mark this as a file-level issue; it is a warning, so CanImport
        // stays true and ImportAsync applies the Force rule instead.
        if (report.Reconciliation.LedgerBalanceAvailable && !report.Reconciliation.Matches)
            report.Issues.Add(Issue(0, null, OpeningImportSeverityEnum.Warning, "ReconciliationMismatch"));

        // Only errors block - any other severity is data for finance, not a refusal.
        report.CanImport = !report.Issues.Any(i => i.Severity == OpeningImportSeverityEnum.Error);

        return Result.Ok(new Built { Report = report, Planned = planned });
    }

    /// <summary>
    /// Reconciliation must never fail the preview that shows it; a missing ledger account degrades
    /// to "not checked" instead of hiding the register totals the user still needs to see.
    /// </summary>
    private static OpeningPayableReconciliationDto EmptyReconciliation(decimal registerTotal, DateTime openingDate) =>
        new()
        {
            OpeningDate = openingDate,
            RegisterTotal = registerTotal,
            LedgerBalanceAvailable = false
        };

    /// <summary>
    /// Returns the keys of opening-balance payables already stored for the given suppliers,
    /// matching document numbers regardless of case. An empty id list returns an empty set without
    /// querying.
    /// </summary>
    private async Task<HashSet<(Guid SupplierId, string DocumentNumber)>> ExistingOpeningDocumentsAsync(List<Guid> supplierIds)
    {
        var ids = supplierIds.Distinct().ToList();
        if (ids.Count == 0)
            return [];

        // Every opening-balance payable with a document and supplier is loaded, and the supplier
        // filter is applied in memory on the next line.
        var documents = await PayableRepository.GetListAsync(p =>
            p.OriginType == PayableOriginEnum.OpeningBalance &&
            p.DocumentNumber != null &&
            p.SupplierId != null);

        return documents
            .Where(p => ids.Contains(p.SupplierId!.Value))
            .Select(p => (p.SupplierId!.Value, p.DocumentNumber!))
            .ToHashSet(DocumentKeyComparer.Instance);
    }

    /// <summary>
    /// The directory may hold codes that differ only in letter casing, such as "ABC" and "abc".
    /// Grouping surfaces that as an ambiguity on the row instead of a dictionary ArgumentException
    /// out of the whole build.
    /// </summary>
    private static Dictionary<string, List<SupplierDirectoryEntryDto>> GroupBySupplierCode(
        IEnumerable<SupplierDirectoryEntryDto> entries) =>
        entries
            .Where(s => !string.IsNullOrWhiteSpace(s.Code))
            .GroupBy(s => s.Code!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

    #endregion

    #region Suppliers

    /// <summary>
    /// One row per supplier code. A known code is a refresh; an unknown one a create.
    /// </summary>
    private async Task<SupplierImportReportDto> BuildSuppliersAsync(IRemoteStreamContent? file)
    {
        // Every early exit returns this report with an Error issue, so CanImport stays at its
        // default rather than being computed.
        var report = new SupplierImportReportDto();
        var bytes = await ReadAsync(file);
        if (bytes is null)
        {
            report.Issues.Add(new OpeningImportIssueDto { Severity = OpeningImportSeverityEnum.Error, Message = "NoFile" });
            return report;
        }

        List<SupplierParsedRow> rows;
        string? parseError;
        using (var buffer = new MemoryStream(bytes))
        {
            rows = OpeningPayableWorkbookParser.ParseMaster(buffer, out parseError);
        }

        if (parseError is not null)
        {
            report.Issues.Add(new OpeningImportIssueDto { Severity = OpeningImportSeverityEnum.Error, Message = ParseError(parseError) });
            return report;
        }

        var codes = rows.Select(r => r.Code).Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Grouping keeps directory codes that differ only in case as one ambiguous entry instead
        // of throwing on a duplicate key.
        var existing = GroupBySupplierCode(await SupplierDirectory.GetByCodesAsync(codes));

        // The first occurrence of a code passes this check and only later repeats get
        // DuplicateCodeInFile. Because of the else-if chain, only the first occurrence is checked
        // for directory ambiguity.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var errors = new List<string>(row.Errors);
            var code = row.Code?.Trim();

            // A code repeated in the file, or ambiguous in the directory, stops the import.
            if (string.IsNullOrWhiteSpace(code)) errors.Add("MissingSupplierCode");
            else if (!seen.Add(code)) errors.Add("DuplicateCodeInFile");
            else if (existing.TryGetValue(code, out var matches) && matches.Count > 1) errors.Add("DuplicateSupplierCodes");

            if (string.IsNullOrWhiteSpace(row.Name)) errors.Add("MissingSupplierName");

            // Null WHT is allowed; a value outside 0 to 100 inclusive, such as 120 or -1, blocks
            // the row.
            if (row.WhtPercent is { } wht && (wht < 0m || wht > 100m)) errors.Add("InvalidWhtPercent");

            // An unrecognised method is only a warning and is saved as null; for example "Bank
            // Transfer" becomes "BankTransfer", while "wire" or a blank cell becomes null with
            // PaymentMethodIgnored.
            var paymentMethod = NormalizePaymentMethod(row.PaymentMethod);
            if (row.PaymentMethod is not null && paymentMethod is null)
                report.Issues.Add(Issue(row.RowNumber, code, OpeningImportSeverityEnum.Warning, "PaymentMethodIgnored"));

            // Exists is true when the trimmed code matched any directory entry, which decides
            // whether the row is counted as an update or a create.
            var exists = code is not null && existing.TryGetValue(code, out var found) ? found : null;

            foreach (var key in errors.Distinct())
                report.Issues.Add(Issue(row.RowNumber, code, OpeningImportSeverityEnum.Error, key));

            report.Rows.Add(new SupplierImportRowDto
            {
                RowNumber = row.RowNumber,
                Code = code ?? string.Empty,
                Name = row.Name ?? string.Empty,
                TaxId = string.IsNullOrWhiteSpace(row.TaxId) ? null : row.TaxId,
                IsVatRegistered = string.IsNullOrWhiteSpace(row.VatRegistered) ? null
                    : IsTruthy(row.VatRegistered),
                WhtPercent = row.WhtPercent,
                PaymentMethod = paymentMethod,
                Exists = exists is not null
            });

            // Only error-free rows are counted, so CreateCount plus UpdateCount can be smaller
            // than the number of rows read.
            if (errors.Count == 0)
            {
                if (exists is not null) report.UpdateCount++;
                else report.CreateCount++;
            }
        }

        if (rows.Count == 0)
            report.Issues.Add(new OpeningImportIssueDto { Severity = OpeningImportSeverityEnum.Error, Message = "NoRows" });

        // Warnings such as PaymentMethodIgnored never affect this flag.
        report.CanImport = !report.Issues.Any(i => i.Severity == OpeningImportSeverityEnum.Error);
        return report;
    }

    /// <summary>
    /// Normalizes a payment-method token to the payment method name, or null when it is empty
    /// or unrecognised.
    /// </summary>
    private static string? NormalizePaymentMethod(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "cash" => "Cash",
            "banktransfer" or "bank transfer" => "BankTransfer",
            "cheque" or "check" => "Cheque",
            _ => null
        };

    /// <summary>
    /// Only "Yes", "true" (any case) and "1" count as true after trimming; "Y", "no" or "0" all
    /// give false.
    /// </summary>
    private static bool IsTruthy(string value) =>
        value?.Trim() is { Length: > 0 } s &&
        (s.Equals("Yes", StringComparison.OrdinalIgnoreCase) || s.Equals("1") ||
         s.Equals("true", StringComparison.OrdinalIgnoreCase));

    #endregion

    #region Helpers

    /// <summary>
    /// Builds one issue; row number 0 and a null code are used for file-level issues.
    /// </summary>
    private static OpeningImportIssueDto Issue(int rowNumber, string? code, OpeningImportSeverityEnum severity, string message) =>
        new()
        {
            RowNumber = rowNumber,
            Code = code,
            Severity = severity,
            Message = message
        };

    /// <summary>
    /// Maps the parser's error codes to localized messages; any code other than the two listed,
    /// including an unrecognised one, is reported as the sheet not being found.
    /// </summary>
    private string ParseError(string code) => code switch
    {
        "FileUnreadable" => Localizer["OpeningPayableImportFileUnreadable"].Value,
        "EmptyFile" => Localizer["OpeningPayableImportEmptyFile"].Value,
        _ => Localizer["OpeningPayableImportSheetNotFound"].Value
    };

    /// <summary>Streams the upload into a buffer and refuses anything past the cap.</summary>
    private static async Task<byte[]?> ReadAsync(IRemoteStreamContent? file)
    {
        // A null upload returns null, which callers report as no file.
        if (file is null)
            return null;

        await using var source = file.GetStream();
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer);

        var bytes = buffer.ToArray();
        // The cap is 5 × 1024 × 1024 = 5,242,880 bytes and is checked after the whole stream has
        // been copied; a larger upload yields null, like a missing file.
        return bytes.Length > MaxUploadBytes ? null : bytes;
    }
    #endregion

    #region Reconciliation

    /// <summary>
    /// Compares the uploaded aging total with what the ledger already holds, to within a cent.
    /// </summary>
    private async Task<OpeningPayableReconciliationDto> ReconcileAsync(decimal registerTotal, DateTime openingDate)
    {
        // Reconciliation is anchored on the account whose identifier is "TradePayables"; if none
        // exists the result says the ledger balance is unavailable and no mismatch can be raised.
        var liability = await AccountRepository.FirstOrDefaultAsync(a => a.Identifier == "TradePayables");
        if (liability is null)
            return EmptyReconciliation(registerTotal, openingDate);

        // Balances live on the sub-accounts, so the whole subtree is what the ledger balance sits in.
        var accounts = await AccountTreeBuilder.GetSubtreeAccountIdsAsync(AccountRepository, liability.Id, true);

        // The cutoff is midnight after the opening date, so for an opening date of 31 March every
        // journal dated up to the end of 31 March is included.
        var cutoff = openingDate.Date.AddDays(1);

        // One SUM over the subtree, leaving out rejected journals.
        var journals = (await JournalRepository.GetQueryableAsync())
            .Where(j =>
                accounts.Contains(j.AccountId)
                && j.Status != JournalStatusEnum.Rejected
                && j.RequestDate < cutoff);

        // Credit minus debit gives the liability's balance; the sum is nullable so a subtree with
        // no journals yields 0 instead of failing.
        var ledgerBalance = Math.Round(
            await AsyncExecuter.SumAsync(journals.Select(j => (decimal?)(j.Credit - j.Debit))) ?? 0m,
            2);

        // Opening balances already imported count towards the register side.
        var payables = await PayableRepository.GetQueryableAsync();
        // This sum is not limited to the uploaded suppliers: every opening-balance payable already
        // stored counts on the register side.
        var priorImported = Math.Round(
            await AsyncExecuter.SumAsync(
                payables.Where(p => p.OriginType == PayableOriginEnum.OpeningBalance).Select(p => p.Amount)),
            2);

        // Worked example: upload 1,000.00, prior imports 500.00 and ledger 1,500.00 give a
        // register of 1,500.00 and a difference of 0, which matches. A ledger of 1,500.02 gives a
        // difference of 0.02, which exceeds the one-cent tolerance and is a mismatch.
        var registerWithPriorImports = Math.Round(registerTotal + priorImported, 2);
        var difference = Math.Round(ledgerBalance - registerWithPriorImports, 2);

        return new OpeningPayableReconciliationDto
        {
            OpeningDate = openingDate,
            RegisterTotal = registerWithPriorImports,
            LedgerBalance = ledgerBalance,
            Difference = difference,
            Matches = Math.Abs(difference) <= ReconciliationTolerance,
            LedgerBalanceAvailable = true
        };
    }
    
    #endregion

    #region Types

    /// <summary>
    /// A row that passed every check, carrying its resolved supplier, trimmed document number and
    /// rounded amount for the insert.
    /// </summary>
    private sealed class PlannedPayable
    {
        public decimal Amount { get; set; }
        public OpeningPayableParsedRow Row { get; set; } = null!;
        public SupplierDirectoryEntryDto Supplier { get; set; } = null!;
        public string DocumentNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// The result of one build: the report shown to the user and the rows ImportAsync will insert.
    /// </summary>
    private sealed class Built
    {
        public OpeningPayableImportReportDto Report { get; set; } = new();
        public List<PlannedPayable> Planned { get; set; } = new();
    }

    /// <summary>Same supplier and the same document number, ignoring letter casing.</summary>
    private sealed class DocumentKeyComparer : IEqualityComparer<(Guid, string)>
    {
        /// <summary>
        /// Shared stateless instance used for the existing-document sets.
        /// </summary>
        public static readonly DocumentKeyComparer Instance = new();

        public bool Equals((Guid, string) x, (Guid, string) y) =>
            x.Item1 == y.Item1 && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lowercasing the document number gives "INV-1" and "inv-1" the same hash, so the
        /// case-insensitive Equals above is reached for them.
        /// </summary>
        public int GetHashCode((Guid, string) obj) =>
            HashCode.Combine(obj.Item1, obj.Item2.ToLowerInvariant());
    }

    #endregion
}
