using Volo.Abp.Domain.Entities.Auditing;

namespace RenneVel.GeneralLedger.ChartOfAccount;

/// <summary>A named group of accounts of the chart; the chart import keeps every account a group holds.</summary>
public class ChartOfAccountEntity : FullAuditedAggregateRoot<Guid>
{
    public List<Guid> AccountIds { get; private set; } = [];
}
