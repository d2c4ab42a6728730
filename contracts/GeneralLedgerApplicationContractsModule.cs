/*
 * ABP module for the general-ledger contracts: it depends on the DDD contracts, authorization and
 * localization modules, and ConfigureServices registers the embedded files, the GeneralLedger text
 * resource with English as default, and the exception-code mapping.
 */
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;

namespace RenneVel.GeneralLedger;

[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpAuthorizationModule),
    typeof(AbpLocalizationModule))]
public class GeneralLedgerApplicationContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // AddEmbedded strips the given root namespace from embedded resource names, which is what
        // lets the JSON files below be found under /Localization/GeneralLedger.
        Configure<AbpVirtualFileSystemOptions>(options =>
            options.FileSets.AddEmbedded<GeneralLedgerApplicationContractsModule>("RenneVel.GeneralLedger.Application.Contracts"));
        Configure<AbpLocalizationOptions>(options =>
            options.Resources.Add<GeneralLedgerResource>("en")
                .AddVirtualJson("/Localization/GeneralLedger"));
        Configure<AbpExceptionLocalizationOptions>(options =>
            options.MapCodeNamespace("GeneralLedger", typeof(GeneralLedgerResource)));
    }
}
