// Stand-in for Melteria.Shared's application module (outside code, not served): the module that the
// general-ledger application module depends on; it brings in ABP's application layer.
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Melteria.Shared;

[DependsOn(typeof(AbpDddApplicationModule))]
public class sharedApplicationModule : AbpModule
{
}
