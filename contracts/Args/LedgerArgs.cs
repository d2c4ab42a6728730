/*
 * Builds the argument for a ledger entry from an account snapshot and a journal snapshot, with
 * debit and credit balances. Also defines the criteria for filtering such entries.
 */
namespace RenneVel.GeneralLedger.Args.Ledger;

public class CreateLedgerAccountArgs
{
    public Guid AccountId { get; set; }
    public string? Code { get; set; }
    public Guid? ParentId { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    /// <summary>
    /// Currency here is a free string, unlike the separate id, code and name in CreateAccountArgs.
    /// </summary>
    public string? Currency { get; set; }
    public decimal Balance { get; set; }
}

public class CreateLedgerJournalArgs
{
    public Guid JournalId { get; set; }
    public Guid AccountId { get; set; }
    public DateTime RequestDate { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}

public class CreateLedgerArgs
{
    public Guid Id { get; set; }
    public string? Code { get; set; }
    /// <summary>
    /// Account and Journal are initialised to new instances, so a fresh CreateLedgerArgs never
    /// holds a null snapshot.
    /// </summary>
    public CreateLedgerAccountArgs Account { get; set; } = new();
    public CreateLedgerJournalArgs Journal { get; set; } = new();
    public decimal DebitBalance { get; set; }
    public decimal CreditBalance { get; set; }
}

public class LedgerCreateFilteredQueryArgs
{
    public Guid? LedgerId { get; set; }
    public string? Code { get; set; }
    public Guid? AccountId { get; set; }
    public Guid? JournalId { get; set; }
    /// <summary>
    /// Balances are filtered by From/To ranges, one pair for debit and one for credit.
    /// </summary>
    public decimal? DebitBalanceFrom { get; set; }
    public decimal? DebitBalanceTo { get; set; }
    public decimal? CreditBalanceFrom { get; set; }
    public decimal? CreditBalanceTo { get; set; }
}
