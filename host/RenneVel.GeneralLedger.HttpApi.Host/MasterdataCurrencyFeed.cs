// Stand-in for the master-data service's currency feed (an outside server, not rebuilt): when the host starts,
// each currency of the "Masterdata:Currencies" configuration section is published as EntityCreatedEto<CurrencyEto>
// on the distributed event bus, so CurrencySynchronizer stores it through its own path. Publishing the same
// currency again on a later start finds it by its id and leaves it as it is.
using RenneVel.GeneralLedger.LocalEvents;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.EventBus.Distributed;

namespace RenneVel.GeneralLedger;

public class MasterdataCurrencyFeed(IConfiguration configuration, IDistributedEventBus distributedEventBus)
    : ITransientDependency
{
    public async Task PublishConfiguredCurrenciesAsync()
    {
        foreach (var currency in configuration.GetSection("Masterdata:Currencies").Get<List<CurrencyEto>>() ?? [])
            await distributedEventBus.PublishAsync(new EntityCreatedEto<CurrencyEto>(currency));
    }
}
