/*
 * Lets ABP's object mapper turn a currency event object into a local currency entity, either as a
 * new entity or by applying the event to an existing one. Both paths build argument objects and
 * pass them to the entity's own Create or Update method rather than setting properties directly.
 */
using RenneVel.GeneralLedger.Args.Currency;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.LocalEvents;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace RenneVel.GeneralLedger.Mapping;

/// <summary>
/// CurrencyEto -> CurrencyEntity 映射配置
/// </summary>
public class CurrencyEto_CurrencyEntityMapping : IObjectMapper<CurrencyEto, CurrencyEntity>, ITransientDependency
{
    /// <summary>
    /// 映射操作（构造函数方式）
    /// </summary>
    /// <remarks>不包含值对象，因为Eto不包含值对象</remarks>
    /// <param name="source">货币ETO</param>
    /// <returns>货币实体</returns>
    public CurrencyEntity Map(CurrencyEto source)
    {
        // Id and TenantId are copied, so the new local row keeps the key and tenant of the source
        // record.
        CreateCurrencyArgs args = new()
        {
            Id = source.Id,
            TenantId = source.TenantId,
            Name = source.Name,
            Code = source.Code,
            Description = source.Description,
            ExchangeRate = source.ExchangeRate,
            IsDefault = source.IsDefault,
            EntityVersion = source.EntityVersion,
            IsActive = source.IsActive,
        };
        return CurrencyEntity.Create(args);
    }

    /// <summary>
    /// 映射操作（更新方式）
    /// </summary>
    /// <remarks>不包含值对象，因为Eto不包含值对象</remarks>
    /// <param name="source">货币ETO</param>
    /// <returns>货币实体</returns>
    public CurrencyEntity Map(CurrencyEto source, CurrencyEntity destination)
    {
        // Id and TenantId are left out, so an update never moves the entity to another key or
        // tenant. EntityVersion is copied from the event.
        UpdateCurrencyArgs args = new()
        {
            Name = source.Name,
            Code = source.Code,
            Description = source.Description,
            ExchangeRate = source.ExchangeRate,
            IsDefault = source.IsDefault,
            EntityVersion = source.EntityVersion,
            IsActive = source.IsActive,
        };
        return destination.Update(args);
    }
}
