/*
 * Registers the application layer with ABP. It lists the modules that must load before it, wires
 * AutoMapper to this assembly's profiles, sets the page-size cap from configuration and replaces
 * the supplier directory with an empty one.
 */
using RenneVel.GeneralLedger.Suppliers;
using Melteria.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Volo.Abp.AutoMapper;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Modularity;
using Volo.Abp.DistributedLocking;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.FluentValidation;
using Volo.Abp.Application;

namespace RenneVel.GeneralLedger;

[DependsOn(
    typeof(sharedApplicationModule),
    typeof(GeneralLedgerDomainModule),
    typeof(GeneralLedgerApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(AbpFluentValidationModule)
)]
public class GeneralLedgerApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<GeneralLedgerApplicationModule>();
        Configure<AbpAutoMapperOptions>(options => options.AddMaps<GeneralLedgerApplicationModule>(validate: true));
        // Reads MaxMaxResultCount from configuration and falls back to 1000. The value is static,
        // so it applies to every LimitedResultRequestDto in the process.
        LimitedResultRequestDto.MaxMaxResultCount = context.Services.GetConfiguration().GetValue("MaxMaxResultCount", 1000);
        // RemoveAll runs before AddTransient, so EmptySupplierDirectory replaces any earlier
        // registration instead of standing beside it as a second one.
        context.Services.RemoveAll<ISupplierDirectory>();
        context.Services.AddTransient<ISupplierDirectory, EmptySupplierDirectory>();
    }
}
