/*
 * Holds one journal line as an aggregate whose values are set once by Create and afterwards change
 * only through ChangeStatus. Every property has a private setter, so code outside the class can
 * read a line's amounts, account and dates but cannot edit them.
 */
using RenneVel.GeneralLedger.Args.Journal;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Journal;

/// <summary>One leg of a journal entry: a debit or a credit on one account.</summary>
public class JournalEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid AccountId { get; private set; }
    public DateTime RequestDate { get; private set; }
    public decimal Debit { get; private set; }
    public decimal Credit { get; private set; }
    public decimal ForeignCurrencyDebit { get; private set; }
    public decimal ForeignCurrencyCredit { get; private set; }
    public string? Notes { get; private set; }
    public string? ReferenceId { get; private set; }
    public decimal? ExchangeRate { get; private set; }
    public Guid? OrderId { get; private set; }
    public Guid? OriginalJournalId { get; private set; }
    public TransactionTypeEnum TransactionType { get; private set; }
    public EntryTypeEnum EntryType { get; private set; }
    public JournalStatusEnum Status { get; private set; }
    public Guid? UserShiftId { get; private set; }
    public Guid? BranchId { get; private set; }
    public JournalPartyType? PartyType { get; private set; }
    public Guid? PartyId { get; private set; }
    public DateTime? ServiceMonth { get; private set; }

    /// <summary>
    /// Parameterless constructor for the ORM to materialise rows; application code builds lines
    /// through Create.
    /// </summary>
    protected JournalEntity()
    {
    }

    /// <summary>
    /// Copies each argument field as given, with no checks on amounts or sign. Id comes from the
    /// args, so the caller chooses the key; JournalManager.CreateListAsync then inserts the result.
    /// </summary>
    public static JournalEntity Create(CreateJournalArgs args) => new JournalEntity
    {
        Id = args.Id,
        AccountId = args.AccountId,
        RequestDate = args.RequestDate,
        Debit = args.Debit,
        Credit = args.Credit,
        ForeignCurrencyDebit = args.ForeignCurrencyDebit,
        ForeignCurrencyCredit = args.ForeignCurrencyCredit,
        Notes = args.Notes,
        ReferenceId = args.ReferenceId,
        ExchangeRate = args.ExchangeRate,
        OrderId = args.OrderId,
        OriginalJournalId = args.OriginalJournalId,
        TransactionType = args.TransactionType,
        EntryType = args.EntryType,
        Status = args.Status,
        UserShiftId = args.UserShiftId,
        BranchId = args.BranchId,
        PartyType = args.PartyType,
        PartyId = args.PartyId,
        ServiceMonth = args.ServiceMonth
    };

    /// <summary>
    /// The only change a line accepts after creation; JournalManager.ChangeStatusAsync calls it and
    /// then saves.
    /// </summary>
    public void ChangeStatus(JournalStatusEnum status) => Status = status;
}
