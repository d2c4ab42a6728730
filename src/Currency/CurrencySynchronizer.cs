/*
 * Keeps local currency entities in step with currency events from other services through ABP's
 * EntitySynchronizer. It maps each event with the injected object mapper and writes through the
 * repository.
 */
using RenneVel.GeneralLedger.LocalEvents;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace RenneVel.GeneralLedger.Currency;

/// <summary>
/// 货币实体与货币ETO同步器
/// </summary>
public class CurrencySynchronizer : EntitySynchronizer<CurrencyEntity, System.Guid, CurrencyEto>
{
    public CurrencySynchronizer(IObjectMapper objectMapper, IRepository<CurrencyEntity, System.Guid> repository) :
        base(objectMapper, repository)
    {
    }
}
