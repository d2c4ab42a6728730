// Stand-in for Volo.Abp.EventBus.RabbitMq (not served by the package registry): there is no broker;
// distributed events go through ABP's in-process distributed event bus (LocalDistributedEventBus).
using Volo.Abp.Modularity;

namespace Volo.Abp.EventBus.RabbitMq;

[DependsOn(typeof(AbpEventBusModule))]
public class AbpEventBusRabbitMqModule : AbpModule
{
}
