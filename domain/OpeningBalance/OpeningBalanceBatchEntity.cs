/*
 * Models opening-balance batches and their lines. Each batch starts as a draft through one of
 * three kind-specific factories, which keep only the day of each date and record the creating
 * user. Lines are then appended with AddLine, caller-computed totals are stored with SetTotals,
 * and Approve, MarkPosted and MarkReversed record who acted and when. None of these methods reads
 * Status, so the sequence of draft, approve, post and reverse is kept by the callers, with
 * IsIndependentApprover as the check they run before Approve.
 */
using System.ComponentModel.DataAnnotations.Schema;
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>
/// An opening-balance batch: its lines, the totals taken when it was made, and its way from draft to
/// posted and reversed. A patient reconciliation needs the approval of another user than its maker.
/// </summary>
public class OpeningBalanceBatchEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public OpeningBalanceBatchKind Kind { get; private set; }
    public OpeningBalanceBatchStatus Status { get; private set; }
    public DateTime AsOfDate { get; private set; }
    public DateTime PostingDate { get; private set; }
    public string? Description { get; private set; }
    public string? SourceFileName { get; private set; }
    public decimal TotalDebit { get; private set; }
    public decimal TotalCredit { get; private set; }
    public decimal RoundingDifference { get; private set; }
    public Guid? RoundingAccountId { get; private set; }
    public decimal ClearingAmount { get; private set; }
    public decimal ExcludedPatientNet { get; private set; }
    public decimal? ClientPatientRemainder { get; private set; }
    public decimal? ClientPatientAdvance { get; private set; }
    public decimal? ClientPatientNet { get; private set; }
    public decimal? LedgerPatientReceivable { get; private set; }
    public decimal? LedgerPatientCredit { get; private set; }
    public decimal? LedgerPatientNet { get; private set; }
    public Guid? ReconciliationAccountId { get; private set; }
    public bool RequiresApproval { get; private set; }
    public Guid? CreatedBy { get; private set; }
    public DateTime? ApprovedAt { get; private set; }
    public Guid? ApprovedBy { get; private set; }
    public string? PostedReference { get; private set; }
    public DateTime? PostedAt { get; private set; }
    public Guid? PostedBy { get; private set; }
    public DateTime? ReversalDate { get; private set; }
    public string? ReversalReason { get; private set; }
    public DateTime? ReversedAt { get; private set; }
    public Guid? ReversedBy { get; private set; }
    /// <summary>
    /// PostedLines filters this in-memory list, so the lines must be loaded before it is read.
    /// </summary>
    public List<OpeningBalanceBatchLineEntity> Lines { get; private set; } = new();

    /// <summary>
    /// Approval is judged by ApprovedAt alone, so ApprovedBy may be null while this is true.
    /// </summary>
    public bool IsApproved => ApprovedAt.HasValue;

    /// <summary>The lines that carry an amount, the ones a posting writes.</summary>
    [NotMapped]
    public IEnumerable<OpeningBalanceBatchLineEntity> PostedLines => Lines.Where(x => x.Debit != 0m || x.Credit != 0m);

    protected OpeningBalanceBatchEntity()
    {
    }

    /// <summary>The draft that every kind starts as: its dates are kept as days.</summary>
    private OpeningBalanceBatchEntity(Guid id, Guid? tenantId, OpeningBalanceBatchKind kind, DateTime cutoffDate,
        DateTime postingDate, string? description, Guid? userId) : base(id)
    {
        TenantId = tenantId;
        Kind = kind;
        Status = OpeningBalanceBatchStatus.Draft;
        // Only the date part is kept, so a cutoff at 17:30 is stored as midnight of that day;
        // PostingDate is treated the same way.
        AsOfDate = cutoffDate.Date;
        PostingDate = postingDate.Date;
        Description = description;
        CreatedBy = userId;
    }

    /// <summary>
    /// A trial-balance draft also records the source file name, RoundingAccountId and
    /// ExcludedPatientNet as passed. Its totals stay zero until SetTotals is called.
    /// </summary>
    public static OpeningBalanceBatchEntity CreateTrialBalance(Guid id, Guid? tenantId, DateTime cutoffDate,
        DateTime postingDate, string? description, string? sourceFileName, Guid? roundingAccountId,
        decimal excludedPatientNet, Guid? userId)
        => new(id, tenantId, OpeningBalanceBatchKind.TrialBalance, cutoffDate, postingDate, description, userId)
        {
            SourceFileName = sourceFileName,
            RoundingAccountId = roundingAccountId,
            ExcludedPatientNet = excludedPatientNet
        };

    public static OpeningBalanceBatchEntity CreateCutoverZero(Guid id, Guid? tenantId, DateTime cutoffDate,
        DateTime postingDate, string? description, Guid? userId)
        => new(id, tenantId, OpeningBalanceBatchKind.CutoverZero, cutoffDate, postingDate, description, userId);

    /// <summary>
    /// ClientPatientNet is the remainder less the advance, unrounded, so 500 and 120 give 380. The
    /// two ledger figures are rounded to two places away from zero, so 100.005 becomes 100.01 where
    /// banker's rounding would give 100.00. LedgerPatientNet is computed from the inputs before
    /// that rounding, and SetTotals replaces it when called.
    /// </summary>
    public static OpeningBalanceBatchEntity CreatePatientReconciliation(Guid id, Guid? tenantId, DateTime cutoffDate,
        DateTime postingDate, string? description, Guid reconciliationAccountId, decimal clientRemainder,
        decimal clientAdvance, decimal ledgerReceivable, decimal ledgerCredit, Guid? userId)
        => new(id, tenantId, OpeningBalanceBatchKind.PatientReconciliation, cutoffDate, postingDate, description, userId)
        {
            ReconciliationAccountId = reconciliationAccountId,
            ClientPatientRemainder = clientRemainder,
            ClientPatientAdvance = clientAdvance,
            ClientPatientNet = clientRemainder - clientAdvance,
            LedgerPatientReceivable = Math.Round(ledgerReceivable, 2, MidpointRounding.AwayFromZero),
            LedgerPatientCredit = Math.Round(ledgerCredit, 2, MidpointRounding.AwayFromZero),
            LedgerPatientNet = ledgerReceivable - ledgerCredit,
            RequiresApproval = true
        };

    /// <summary>
    /// Appends a new line with the given id. Line numbers come from the args and are not checked
    /// for gaps or repeats.
    /// </summary>
    public void AddLine(Guid id, OpeningBalanceBatchLineArgs args) => Lines.Add(OpeningBalanceBatchLineEntity.Create(id, args));

    /// <summary>
    /// Stores the figures as the caller worked them out. Nothing here sums Lines, so the totals
    /// match the lines only if the caller derived them from those lines.
    /// </summary>
    public void SetTotals(decimal totalDebit, decimal totalCredit, decimal roundingDifference, decimal clearingAmount,
        decimal ledgerPatientNet)
    {
        TotalDebit = totalDebit;
        TotalCredit = totalCredit;
        RoundingDifference = roundingDifference;
        ClearingAmount = clearingAmount;
        LedgerPatientNet = ledgerPatientNet;
    }

    /// <summary>Only another user than the batch's maker approves it.</summary>
    public bool IsIndependentApprover(Guid? userId) => userId.HasValue && userId != CreatedBy;

    /// <summary>
    /// Records the approval without calling IsIndependentApprover. In that check a null user gives
    /// false, and when CreatedBy is null any non-null user counts as independent. Calling Approve
    /// again overwrites the earlier approval.
    /// </summary>
    public void Approve(DateTime now, Guid? userId)
    {
        ApprovedAt = now;
        ApprovedBy = userId;
    }

    /// <summary>
    /// Moves the batch to Posted and records the posting reference, time and user; approval fields
    /// are left as they were.
    /// </summary>
    public void MarkPosted(string reference, DateTime now, Guid? userId)
    {
        Status = OpeningBalanceBatchStatus.Posted;
        PostedReference = reference;
        PostedAt = now;
        PostedBy = userId;
    }

    /// <summary>
    /// Moves the batch to Reversed but keeps the posting fields, so a reversed batch still shows
    /// when and under which reference it was posted. ReversalDate is stored with its time, unlike
    /// AsOfDate.
    /// </summary>
    public void MarkReversed(DateTime reversalDate, string reason, DateTime now, Guid? userId)
    {
        Status = OpeningBalanceBatchStatus.Reversed;
        ReversalDate = reversalDate;
        ReversalReason = reason;
        ReversedAt = now;
        ReversedBy = userId;
    }
}

/// <summary>One line of a batch; its net is the debit less the credit.</summary>
public class OpeningBalanceBatchLineEntity : Entity<Guid>
{
    public int LineNumber { get; private set; }
    public OpeningBalanceBatchLineKind Kind { get; private set; }
    public string? AccountCode { get; private set; }
    public string? AccountName { get; private set; }
    public Guid? AccountId { get; private set; }
    public decimal Debit { get; private set; }
    public decimal Credit { get; private set; }
    public JournalPartyType? PartyType { get; private set; }
    public Guid? PartyId { get; private set; }
    public Guid? BranchId { get; private set; }
    public string? Notes { get; private set; }
    public string? Issue { get; private set; }

    /// <summary>
    /// A debit of 0 and a credit of 250 give -250; a line with both sides set nets them.
    /// </summary>
    public decimal Net => Debit - Credit;

    protected OpeningBalanceBatchLineEntity()
    {
    }

    public static OpeningBalanceBatchLineEntity Create(Guid id, OpeningBalanceBatchLineArgs args) => new OpeningBalanceBatchLineEntity
    {
        Id = id,
        LineNumber = args.LineNumber,
        Kind = args.Kind,
        AccountCode = args.AccountCode,
        AccountName = args.AccountName,
        AccountId = args.AccountId,
        Debit = args.Debit,
        Credit = args.Credit,
        PartyType = args.PartyType,
        PartyId = args.PartyId,
        BranchId = args.BranchId,
        Notes = args.Notes,
        Issue = args.Issue
    };
}
