/*
 * Stores ledger rows. Each row pairs a copy of an account's details with the journal line that
 * moved it, plus the debit and credit balances after that move. Rows are built only by Create, and
 * no member changes them afterwards, because every setter of LedgerEntity is private. The account
 * and journal parts are plain classes held as properties of the row.
 */
using RenneVel.GeneralLedger.Args.Ledger;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Ledger;

/// <summary>A ledger row: the account as it stood and the journal line that moved it, with the running balances.</summary>
public class LedgerEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string? Code { get; private set; }
    public decimal DebitBalance { get; private set; }
    public decimal CreditBalance { get; private set; }
    /// <summary>
    /// The initialisers mean a row made by the protected constructor never starts with null parts.
    /// </summary>
    public LedgerAccount Account { get; private set; } = new();
    public LedgerJournal Journal { get; private set; } = new();

    protected LedgerEntity()
    {
    }

    /// <summary>
    /// Builds fresh LedgerAccount and LedgerJournal objects and copies the values into them, so
    /// later edits to the args objects do not reach the row. No balance is computed here:
    /// DebitBalance and CreditBalance are taken as given.
    /// </summary>
    public static LedgerEntity Create(CreateLedgerArgs args) => new LedgerEntity
    {
        Id = args.Id,
        Code = args.Code,
        DebitBalance = args.DebitBalance,
        CreditBalance = args.CreditBalance,
        Account = new LedgerAccount
        {
            AccountId = args.Account.AccountId,
            Code = args.Account.Code,
            ParentId = args.Account.ParentId,
            ArabicName = args.Account.ArabicName,
            EnglishName = args.Account.EnglishName,
            DefaultType = args.Account.DefaultType,
            AccountType = args.Account.AccountType,
            Currency = args.Account.Currency,
            Balance = args.Account.Balance
        },
        Journal = new LedgerJournal
        {
            JournalId = args.Journal.JournalId,
            AccountId = args.Journal.AccountId,
            RequestDate = args.Journal.RequestDate,
            Debit = args.Journal.Debit,
            Credit = args.Journal.Credit
        }
    };
}

/// <summary>The account part of a ledger row (owned).</summary>
public class LedgerAccount
{
    public Guid AccountId { get; set; }
    public string? Code { get; set; }
    public Guid? ParentId { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public string? Currency { get; set; }
    public decimal Balance { get; set; }
}

/// <summary>The journal part of a ledger row (owned).</summary>
public class LedgerJournal
{
    public Guid JournalId { get; set; }
    public Guid AccountId { get; set; }
    public DateTime RequestDate { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}
