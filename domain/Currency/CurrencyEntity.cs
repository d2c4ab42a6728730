/*
 * Holds a tenant's copy of a currency. Create builds it from the given arguments, including the id
 * and tenant. Update overwrites every other field from newer arguments and returns the same
 * instance so calls can chain.
 */
using RenneVel.GeneralLedger.Args.Currency;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Currency;

/// <summary>Local copy of a currency kept in step with the master-data service.</summary>
public class CurrencyEntity : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public decimal ExchangeRate { get; private set; }
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }
    public int EntityVersion { get; private set; }

    protected CurrencyEntity()
    {
    }

    public static CurrencyEntity Create(CreateCurrencyArgs args) => new CurrencyEntity
    {
        Id = args.Id,
        TenantId = args.TenantId,
        Code = args.Code,
        Name = args.Name,
        Description = args.Description,
        ExchangeRate = args.ExchangeRate,
        IsDefault = args.IsDefault,
        IsActive = args.IsActive,
        EntityVersion = args.EntityVersion
    };

    /// <summary>
    /// Id and TenantId stay as created and every other property is replaced, so the arguments must
    /// carry the full current state; a null Description clears the stored one.
    /// </summary>
    public CurrencyEntity Update(UpdateCurrencyArgs args)
    {
        Code = args.Code;
        Name = args.Name;
        Description = args.Description;
        ExchangeRate = args.ExchangeRate;
        IsDefault = args.IsDefault;
        IsActive = args.IsActive;
        EntityVersion = args.EntityVersion;
        return this;
    }
}
