/*
 * ABP module for the general ledger domain layer, loaded after the DDD, distributed-locking and
 * contract modules.
 */
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace RenneVel.GeneralLedger;

[DependsOn(
    typeof(AbpDddDomainModule),
    typeof(AbpDistributedLockingAbstractionsModule),
    typeof(GeneralLedgerApplicationContractsModule))]
public class GeneralLedgerDomainModule : AbpModule
{
}
