using Melteria.Masterdata.Common;

namespace RenneVel.GeneralLedger.Journal;

/// <summary>Local event raised for every journal line written; its handler moves the account balance.</summary>
public class JournalCreated : IBaseArgsEto
{
    public Guid? TenantId { get; set; }
    public Guid JournalId { get; set; }
    public Guid AccountId { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public TransactionTypeEnum TransactionType { get; set; }
    public Guid? OriginalJournalId { get; set; }
}
