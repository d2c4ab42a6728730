/*
 * Data contracts for opening balances. PostOpeningBalanceDto and OpeningBalancePostedDto cover a
 * direct post of balance lines. The remaining types describe batches: a header, its lines, a
 * detail view with blocking issues, list filters, role accounts, patient totals, one create input
 * per batch kind, and the reversal input.
 */
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Application.Dtos;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>One balance line of the cut-over: an account (by id or by code) and one side.</summary>
public class OpeningBalanceLineDto
{
    public Guid? AccountId { get; set; }
    public string? AccountCode { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// CapitalAmount and RetainedEarningsAmount are separate from Lines, and the posted result reports
/// both back beside TotalDebits, TotalCredits and OpeningBalanceEquityPlug.
/// </summary>
public class PostOpeningBalanceDto
{
    public DateTime CutoverDate { get; set; }
    public List<OpeningBalanceLineDto> Lines { get; set; } = new();
    public decimal CapitalAmount { get; set; }
    public decimal RetainedEarningsAmount { get; set; }
    public string? ReferenceId { get; set; }
    public string? Notes { get; set; }
}

public class OpeningBalancePostedDto
{
    public string ReferenceId { get; set; } = string.Empty;
    public DateTime CutoverDate { get; set; }
    public decimal TotalDebits { get; set; }
    public decimal TotalCredits { get; set; }
    public decimal OpeningBalanceEquityPlug { get; set; }
    public decimal CapitalAmount { get; set; }
    public decimal RetainedEarningsAmount { get; set; }
    public int LineCount { get; set; }
}

public class OpeningBalanceBatchDto
{
    public Guid Id { get; set; }
    public OpeningBalanceBatchKind Kind { get; set; }
    public OpeningBalanceBatchStatus Status { get; set; }
    /// <summary>
    /// The create inputs carry a CutoffDate and a PostingDate, and the batch reports AsOfDate
    /// beside PostingDate.
    /// </summary>
    public DateTime AsOfDate { get; set; }
    public DateTime PostingDate { get; set; }
    public string? Description { get; set; }
    public string? SourceFileName { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal RoundingDifference { get; set; }
    public Guid? RoundingAccountId { get; set; }
    public string? RoundingAccountCode { get; set; }
    public decimal ClearingAmount { get; set; }
    public decimal ExcludedPatientNet { get; set; }
    /// <summary>
    /// The patient figures are nullable, so a batch can carry none of them. ClientPatientRemainder
    /// and ClientPatientAdvance have the same names as fields of
    /// CreatePatientReconciliationBatchDto, and the three LedgerPatient fields mirror
    /// PatientSubtreeTotalsDto's Receivable, Credit and Net.
    /// </summary>
    public decimal? ClientPatientRemainder { get; set; }
    public decimal? ClientPatientAdvance { get; set; }
    public decimal? ClientPatientNet { get; set; }
    public decimal? LedgerPatientReceivable { get; set; }
    public decimal? LedgerPatientCredit { get; set; }
    public decimal? LedgerPatientNet { get; set; }
    /// <summary>
    /// Rounding and reconciliation accounts are both held as an id plus a code. The create inputs
    /// name them only by a role identifier string.
    /// </summary>
    public Guid? ReconciliationAccountId { get; set; }
    public string? ReconciliationAccountCode { get; set; }
    public bool RequiresApproval { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public Guid? ApprovedBy { get; set; }
    public string? PostedReference { get; set; }
    public DateTime? PostedAt { get; set; }
    public DateTime? ReversalDate { get; set; }
    public string? ReversalReason { get; set; }
    public DateTime? ReversedAt { get; set; }
    public Guid? ReversedBy { get; set; }
    public int LineCount { get; set; }
    public int IssueCount { get; set; }
    public DateTime CreationTime { get; set; }
}

public class OpeningBalanceBatchLineDto
{
    public int LineNumber { get; set; }
    public OpeningBalanceBatchLineKind Kind { get; set; }
    public string? AccountCode { get; set; }
    public string? AccountName { get; set; }
    public Guid? AccountId { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public JournalPartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public Guid? BranchId { get; set; }
    public string? Notes { get; set; }
    public string? Issue { get; set; }
}

/// <summary>A batch with its lines, the reasons that block posting and the clearing account's outlook.</summary>
public class OpeningBalanceBatchDetailDto
{
    /// <summary>
    /// Batch and both lists start as new, empty objects, so a detail built without setting them
    /// still has non-null members.
    /// </summary>
    public OpeningBalanceBatchDto Batch { get; set; } = new();
    public decimal RoundingTolerance { get; set; }
    public bool CanPost { get; set; }
    public decimal? ClearingBalance { get; set; }
    public decimal? PredictedClearing { get; set; }
    public List<string> Issues { get; set; } = new();
    public List<OpeningBalanceBatchLineDto> Lines { get; set; } = new();
}

/// <summary>
/// Derives from PagedResultRequestDto, so it takes SkipCount and MaxResultCount but no Sorting,
/// unlike the other list inputs here.
/// </summary>
public class OpeningBalanceBatchGetListDto : PagedResultRequestDto
{
    public OpeningBalanceBatchKind? Kind { get; set; }
    public OpeningBalanceBatchStatus? Status { get; set; }
}

public class OpeningBalanceRoleAccountDto
{
    public string? Identifier { get; set; }
    public Guid AccountId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
}

public class PatientSubtreeTotalsDto
{
    public DateTime CutoffDate { get; set; }
    public decimal Receivable { get; set; }
    public decimal Credit { get; set; }
    public decimal Net { get; set; }
}

public class CreateCutoverZeroBatchDto
{
    public DateTime CutoffDate { get; set; }
    public DateTime PostingDate { get; set; }
    public string? Description { get; set; }
}

/// <summary>The form fields sent beside an uploaded trial-balance workbook.</summary>
public class CreateTrialBalanceBatchDto
{
    public DateTime CutoffDate { get; set; }
    public DateTime PostingDate { get; set; }
    public string? Description { get; set; }
    public string? RoundingRoleIdentifier { get; set; }
}

public class CreatePatientReconciliationBatchDto
{
    public DateTime CutoffDate { get; set; }
    public DateTime PostingDate { get; set; }
    public string? Description { get; set; }
    public string? ReconciliationRoleIdentifier { get; set; }
    public decimal ClientPatientRemainder { get; set; }
    public decimal ClientPatientAdvance { get; set; }
}

/// <summary>
/// The reversal date and reason are stored on the batch as ReversalDate and ReversalReason, beside
/// ReversedAt and ReversedBy.
/// </summary>
public class ReverseOpeningBalanceBatchDto
{
    public DateTime ReversalDate { get; set; }
    public string? Reason { get; set; }
}
