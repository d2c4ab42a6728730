/*
 * Data contracts of the accounting reports: revenue and collections, profit and loss, trial
 * balance, balance sheet, account tree, insurance receivables aging and bank reconciliation. Each
 * has a request shape and a result shape. The service returns each report wrapped in a ResultDto,
 * and several can also be exported as a file stream.
 */
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenneVel.GeneralLedger.Reporting;

/// <summary>
/// Paging matters only for the line list of GetRevenueCollectionsAsync; the same input also drives
/// the full report and the export.
/// </summary>
public class GetRevenueCollectionsInput : PagedResultRequestDto
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
}

/// <summary>
/// Each row pairs a key and a metric name with an amount, all set through the primary constructor.
/// </summary>
public class RevenueCollectionsLineDto(string key, string metric, decimal amount)
{
    public string Key { get; set; } = key;
    public string Metric { get; set; } = metric;
    public decimal Amount { get; set; } = amount;
}

/// <summary>
/// A positional record, so its six figures are fixed at construction and compared by value.
/// </summary>
public record RevenueCollectionsSummaryDto(
    decimal GrossRevenue, decimal Refunds, decimal Discount, decimal ContractualAdjustment, decimal NetRevenue, decimal Collections);

public class RevenueCollectionsReportDto(RevenueCollectionsSummaryDto summary, List<RevenueCollectionsLineDto> lines)
{
    public RevenueCollectionsSummaryDto Summary { get; set; } = summary;
    public List<RevenueCollectionsLineDto> Lines { get; set; } = lines;
}

public class GetProfitAndLossInput
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    /// <summary>
    /// IncludeUnassignedBranch decides whether rows that carry no branch are counted alongside the
    /// listed branches.
    /// </summary>
    public List<Guid>? BranchIds { get; set; }
    public bool IncludeUnassignedBranch { get; set; }
}

public class ExpenseCategoryBreakdownLineDto
{
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}

/// <summary>
/// Carries each subtotal of the statement, from gross revenue down to net profit, plus a breakdown
/// of expenses by category.
/// </summary>
public class ProfitAndLossDto
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public decimal GrossRevenue { get; set; }
    public decimal Refunds { get; set; }
    public decimal Discount { get; set; }
    public decimal ContractualAdjustment { get; set; }
    public decimal NetRevenue { get; set; }
    public decimal Cogs { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal OperatingProfit { get; set; }
    public decimal OtherGainsLosses { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal NetProfit { get; set; }
    public List<ExpenseCategoryBreakdownLineDto> ExpenseByCategory { get; set; } = [];
}

public class GetTrialBalanceInput
{
    /// <summary>
    /// AsOf and the DateFrom/DateTo range are all optional here; the response has the same three
    /// fields.
    /// </summary>
    public DateTime? AsOf { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    /// <summary>Roll the accounts up to this tree level (1 to 6); none keeps one row an account.</summary>
    public int? Level { get; set; }
    public List<Guid>? BranchIds { get; set; }
    public bool IncludeUnassignedBranch { get; set; }
    public bool ShowGrossSubtreeBalances { get; set; }
    public bool ShowZeroRows { get; set; }
}

/// <summary>
/// Carries both Arabic and English names, the account type and the tree level, so per-account rows
/// and rolled-up rows share one shape.
/// </summary>
public class TrialBalanceLineDto
{
    public Guid AccountId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public int Level { get; set; }
    public bool IsHeading { get; set; }
    /// <summary>
    /// Each period figure comes as a debit and credit pair: opening, movement and closing.
    /// </summary>
    public decimal OpeningDebit { get; set; }
    public decimal OpeningCredit { get; set; }
    public decimal MovementDebit { get; set; }
    public decimal MovementCredit { get; set; }
    public decimal ClosingDebit { get; set; }
    public decimal ClosingCredit { get; set; }
    public decimal Net { get; set; }
    public decimal DebitBalance { get; set; }
    public decimal CreditBalance { get; set; }
}

public class TrialBalanceDto
{
    public DateTime? AsOf { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public List<TrialBalanceLineDto> Lines { get; set; } = [];
    public bool Truncated { get; set; }
    public decimal TotalOpeningDebits { get; set; }
    public decimal TotalOpeningCredits { get; set; }
    public decimal TotalMovementDebits { get; set; }
    public decimal TotalMovementCredits { get; set; }
    public decimal TotalClosingDebits { get; set; }
    public decimal TotalClosingCredits { get; set; }
    public decimal TotalDebits { get; set; }
    public decimal TotalCredits { get; set; }
}

public class GetBalanceSheetInput
{
    public DateTime? AsOf { get; set; }
}

/// <summary>
/// IsNonCurrent decides which of BalanceSheetDto's current and non-current totals a line counts
/// toward.
/// </summary>
public class BalanceSheetLineDto
{
    public Guid AccountId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? EnglishName { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public decimal Amount { get; set; }
    public bool IsNonCurrent { get; set; }
}

/// <summary>
/// Assets, liabilities and equity are listed apart. NetIncome is a separate figure, and IsBalanced
/// reports whether the two sides of the sheet agree.
/// </summary>
public class BalanceSheetDto
{
    public DateTime? AsOf { get; set; }
    public List<BalanceSheetLineDto> Assets { get; set; } = [];
    public List<BalanceSheetLineDto> Liabilities { get; set; } = [];
    public List<BalanceSheetLineDto> Equity { get; set; } = [];
    public decimal NetIncome { get; set; }
    public decimal TotalAssets { get; set; }
    public decimal TotalCurrentAssets { get; set; }
    public decimal TotalNonCurrentAssets { get; set; }
    public decimal TotalLiabilities { get; set; }
    public decimal TotalCurrentLiabilities { get; set; }
    public decimal TotalNonCurrentLiabilities { get; set; }
    public decimal TotalEquity { get; set; }
    public decimal TotalLiabilitiesAndEquity { get; set; }
    public bool IsBalanced { get; set; }
}

public class GetArAgingInput
{
    public DateTime? AsOf { get; set; }
}

/// <summary>
/// One row per account, its amount split over four age buckets with their total.
/// </summary>
public class ArAgingLineDto
{
    public Guid AccountId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? EnglishName { get; set; }
    public decimal Current { get; set; }
    public decimal Days31To60 { get; set; }
    public decimal Days61To90 { get; set; }
    public decimal Over90 { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Column totals of the lines and their grand total, as of a single day.
/// </summary>
public class ArAgingReportDto
{
    public DateTime AsOf { get; set; }
    public List<ArAgingLineDto> Lines { get; set; } = [];
    public decimal TotalCurrent { get; set; }
    public decimal TotalDays31To60 { get; set; }
    public decimal TotalDays61To90 { get; set; }
    public decimal TotalOver90 { get; set; }
    public decimal GrandTotal { get; set; }
}

/// <summary>
/// Unlike the other inputs, both dates are required here and one account is named.
/// </summary>
public class GetBankReconciliationInput
{
    public Guid CashBankAccountId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}

public class BankReconciliationLineDto
{
    public DateTime Date { get; set; }
    public EntryTypeEnum EntryType { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal RunningBalance { get; set; }
}

/// <summary>
/// Opens with OpeningBalance, lists the lines with their debit and credit totals, and ends with
/// ClosingBalance.
/// </summary>
public class BankReconciliationReportDto
{
    public Guid CashBankAccountId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string? AccountName { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal OpeningBalance { get; set; }
    public List<BankReconciliationLineDto> Lines { get; set; } = [];
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal ClosingBalance { get; set; }
}

public interface IAccountingReportAppService : IApplicationService
{
    /// <summary>
    /// Three views of one input: a paged list of lines, the full report with its summary, and a
    /// file export.
    /// </summary>
    Task<ResultDto<PagedResultDto<RevenueCollectionsLineDto>>> GetRevenueCollectionsAsync(GetRevenueCollectionsInput input);
    Task<ResultDto<RevenueCollectionsReportDto>> GetRevenueCollectionsReportAsync(GetRevenueCollectionsInput input);
    Task<IRemoteStreamContent> ExportRevenueCollectionsAsync(GetRevenueCollectionsInput input);
    Task<ResultDto<ProfitAndLossDto>> GetProfitAndLossAsync(GetProfitAndLossInput input);
    Task<IRemoteStreamContent> ExportProfitAndLossAsync(GetProfitAndLossInput input);
    Task<ResultDto<BalanceSheetDto>> GetBalanceSheetAsync(GetBalanceSheetInput input);
    Task<IRemoteStreamContent> ExportBalanceSheetAsync(GetBalanceSheetInput input);
    Task<ResultDto<TrialBalanceDto>> GetTrialBalanceAsync(GetTrialBalanceInput input);
    Task<IRemoteStreamContent> ExportTrialBalanceAsync(GetTrialBalanceInput input);
    /// <summary>
    /// Takes no input: the tree covers the whole chart.
    /// </summary>
    Task<ResultDto<AccountTreeDto>> GetAccountTreeAsync();
    Task<IRemoteStreamContent> ExportAccountTreeAsync();
    /// <summary>
    /// Only the aging of insurance receivables has a method here; it has no export.
    /// </summary>
    Task<ResultDto<ArAgingReportDto>> GetInsuranceArAgingAsync(GetArAgingInput input);
    Task<ResultDto<BankReconciliationReportDto>> GetBankReconciliationAsync(GetBankReconciliationInput input);
}
