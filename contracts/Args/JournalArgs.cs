/*
 * Passes a journal line for creation and the criteria for querying lines. A line names one account
 * with debit and credit amounts, their foreign-currency counterparts and an optional exchange
 * rate. It also carries its transaction type, entry type and status, plus optional links to an
 * order, an original journal, a shift, a branch and a party.
 */
using RenneVel.GeneralLedger.Journal;

namespace RenneVel.GeneralLedger.Args.Journal;

public class CreateJournalArgs
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public DateTime RequestDate { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal ForeignCurrencyDebit { get; set; }
    public decimal ForeignCurrencyCredit { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceId { get; set; }
    public decimal? ExchangeRate { get; set; }
    public Guid? OrderId { get; set; }
    public Guid? OriginalJournalId { get; set; }
    public TransactionTypeEnum TransactionType { get; set; }
    public EntryTypeEnum EntryType { get; set; }
    public JournalStatusEnum Status { get; set; }
    public Guid? UserShiftId { get; set; }
    public Guid? BranchId { get; set; }
    public JournalPartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public DateTime? ServiceMonth { get; set; }
}

public class JournalCreateFilteredQueryArgs
{
    public Guid? AccountId { get; set; }
    public DateTime? RequestDateFrom { get; set; }
    public DateTime? RequestDateTo { get; set; }
    /// <summary>
    /// Each numeric and date criterion comes as a From/To pair, and either end may be left null.
    /// </summary>
    public decimal? DebitFrom { get; set; }
    public decimal? DebitTo { get; set; }
    public decimal? CreditFrom { get; set; }
    public decimal? CreditTo { get; set; }
    /// <summary>
    /// A substring match and an exact reference match are separate fields, and either can be
    /// requested.
    /// </summary>
    public string? ReferenceIdContains { get; set; }
    public string? ReferenceIdEquals { get; set; }
    public Guid? OrderId { get; set; }
    public decimal? ExchangeRateFrom { get; set; }
    public decimal? ExchangeRateTo { get; set; }
    public JournalStatusEnum? Status { get; set; }
    public EntryTypeEnum? EntryType { get; set; }
    public TransactionTypeEnum? TransactionType { get; set; }
    /// <summary>Keeps the lines of these branches (and those with none when IncludeUnassignedBranch); neither set keeps all.</summary>
    public Guid[]? BranchIds { get; set; }
    public bool IncludeUnassignedBranch { get; set; }
}
