/*
 * Contracts for supplier payables and their opening import. Payables are listed, read and settled
 * against a cash or bank account through IPayableAppService. IOpeningPayableImportAppService
 * checks and imports spreadsheets of opening payables and of suppliers; each validate/import pair
 * takes the same input and returns the same report type, which carries rows, issues and, for
 * payables, a reconciliation against the ledger.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenneVel.GeneralLedger.Payables;

public enum PayableStatusEnum
{
    Open = 1,
    PartiallySettled,
    Settled,
    /// <summary>
    /// Paid is an alias of Settled, so both are the value 3 and cannot be told apart at run time.
    /// </summary>
    Paid = Settled
}

/// <summary>What opened a payable: an expense on credit, or the opening-balance import.</summary>
public enum PayableOriginEnum
{
    Expense = 1,
    OpeningBalance
}

public class PayableDto : EntityDto<Guid>
{
    public decimal Amount { get; set; }
    public decimal AmountSettled { get; set; }
    public decimal Outstanding { get; set; }
    public PayableStatusEnum Status { get; set; }
    public DateTime PayableDate { get; set; }
    public DateTime? DueDate { get; set; }
    public PayableOriginEnum OriginType { get; set; }
    public Guid? OriginId { get; set; }
    public Guid? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? Memo { get; set; }
    public Guid? BranchId { get; set; }
}

public class PayableGetListDto : PagedAndSortedResultRequestDto
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public PayableStatusEnum? Status { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid? CategoryId { get; set; }
    public string? Search { get; set; }
}

public class SettlePayableDto
{
    public decimal Amount { get; set; }
    public Guid CashBankAccountId { get; set; }
    public DateTime SettlementDate { get; set; }
    public string? Notes { get; set; }
}

public interface IPayableAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<PayableDto>>> GetListAsync(PayableGetListDto input);

    Task<ResultDto<PayableDto>> GetAsync(Guid id);

    Task<ResultDto<PayableDto>> SettleAsync(Guid id, SettlePayableDto input);
}

/// <summary>
/// Has the same values as FixedAssetImportSeverityEnum, but the two are separate types and need a
/// cast to convert between them.
/// </summary>
public enum OpeningImportSeverityEnum
{
    Error = 1,
    Warning
}

/// <summary>One finding of an import; row 0 and no code for the file as a whole. Message is a text key.</summary>
public class OpeningImportIssueDto
{
    public int RowNumber { get; set; }
    public string? Code { get; set; }
    public OpeningImportSeverityEnum Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class OpeningPayableImportOptionsDto
{
    /// <summary>
    /// OpeningDate is nullable, and the reconciliation reports a non-nullable OpeningDate.
    /// </summary>
    public DateTime? OpeningDate { get; set; }

    /// <summary>Imports even when the register does not match the ledger balance.</summary>
    public bool Force { get; set; }
}

public class OpeningPayableImportRowDto
{
    public int RowNumber { get; set; }
    public string SupplierCode { get; set; } = string.Empty;
    public string? SupplierName { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime? InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal Amount { get; set; }
}

public class OpeningPayableSupplierTotalDto
{
    public string? SupplierCode { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public int PayableCount { get; set; }
    public decimal Amount { get; set; }
}

public class OpeningPayableReconciliationDto
{
    public DateTime OpeningDate { get; set; }
    public decimal RegisterTotal { get; set; }
    /// <summary>
    /// LedgerBalance is a non-nullable decimal, so LedgerBalanceAvailable is the only way to tell a
    /// missing balance apart from a zero one.
    /// </summary>
    public decimal LedgerBalance { get; set; }
    public decimal Difference { get; set; }
    public bool Matches { get; set; }
    public bool LedgerBalanceAvailable { get; set; }
    public List<OpeningPayableSupplierTotalDto> Suppliers { get; set; } = new();
}

public class OpeningPayableImportReportDto
{
    public int RowsRead { get; set; }
    public int PayableCount { get; set; }
    public int SupplierCount { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// CanImport and Imported are separate flags, so a validation report can say an import is
    /// possible without one having happened. Reconciliation starts as a new object, so it is never
    /// null by default.
    /// </summary>
    public bool CanImport { get; set; }
    public bool Imported { get; set; }
    public OpeningPayableReconciliationDto Reconciliation { get; set; } = new();
    public List<OpeningPayableImportRowDto> Rows { get; set; } = new();
    public List<OpeningImportIssueDto> Issues { get; set; } = new();
}

public class SupplierImportRowDto
{
    public int RowNumber { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? TaxId { get; set; }
    /// <summary>
    /// The tax flags and payment method are nullable, so a row may leave them unset.
    /// </summary>
    public bool? IsVatRegistered { get; set; }
    public decimal? WhtPercent { get; set; }
    public string? PaymentMethod { get; set; }
    public bool Exists { get; set; }
}

public class SupplierImportReportDto
{
    public int CreateCount { get; set; }
    public int UpdateCount { get; set; }
    public bool CanImport { get; set; }
    public bool Imported { get; set; }
    public List<SupplierImportRowDto> Rows { get; set; } = new();
    public List<OpeningImportIssueDto> Issues { get; set; } = new();
}

public interface IOpeningPayableImportAppService : IApplicationService
{
    /// <summary>
    /// Both file parameters are nullable, and the options object is shared between validate and
    /// import.
    /// </summary>
    Task<ResultDto<OpeningPayableImportReportDto>> ValidateAsync(IRemoteStreamContent? file, OpeningPayableImportOptionsDto input);

    Task<ResultDto<OpeningPayableImportReportDto>> ImportAsync(IRemoteStreamContent? file, OpeningPayableImportOptionsDto input);

    Task<ResultDto<SupplierImportReportDto>> ValidateSuppliersAsync(IRemoteStreamContent? file);

    Task<ResultDto<SupplierImportReportDto>> ImportSuppliersAsync(IRemoteStreamContent? file);
}
