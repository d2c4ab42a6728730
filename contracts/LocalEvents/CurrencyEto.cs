/*
 * Event transfer object for a currency: code, name, optional description, exchange rate, default
 * and active flags, an int EntityVersion and a nullable TenantId, on top of ABP's EntityEto with a
 * Guid key.
 */
using Volo.Abp.Domain.Entities.Events.Distributed;

namespace RenneVel.GeneralLedger.LocalEvents;

/// <summary>A currency as the master-data service publishes it.</summary>
public class CurrencyEto : EntityEto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal ExchangeRate { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public int EntityVersion { get; set; }
}
