using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Volo.Abp.Application;
using Volo.Abp.Modularity;
using Volo.Abp.AutoMapper;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.FluentValidation;
using Melteria.Shared;
using Melteria.Shared.Application;


namespace RenneVel.GeneralLedger;

[DependsOn(
    typeof(sharedApplicationModule),
    typeof(GeneralLedgerDomainModule),
    typeof(GeneralLedgerApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(AbpFluentValidationModule))]
public class GeneralLedgerApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Registers AutoMapper as the object mapper for this module.
        context.Services.AddAutoMapperObjectMapper<GeneralLedgerApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // Scans this assembly for profiles and validates the mapping configuration, so a
            // broken map fails at startup.
            options.AddMaps<GeneralLedgerApplicationModule>(true);
        });

        // Sets a process-wide static cap on page size, read from configuration with 1000 as the
        // default when the key is absent.
        Volo.Abp.Application.Dtos.LimitedResultRequestDto.MaxMaxResultCount = context.Services.GetConfiguration().GetValue<int>("MaxMaxResultCount", 1000);
    }
}
