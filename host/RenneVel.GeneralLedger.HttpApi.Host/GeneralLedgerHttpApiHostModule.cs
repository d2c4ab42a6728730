using Melteria.Masterdata.Domain.Extensions;
using RenneVel.GeneralLedger.EntityFrameworkCore;
using RenneVel.GeneralLedger.Stubs.SignIn;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Autofac;
using Volo.Abp.Modularity;

namespace RenneVel.GeneralLedger;

[DependsOn(
    typeof(GeneralLedgerApplicationModule),
    typeof(GeneralLedgerEntityFrameworkCoreModule),
    typeof(AbpAspNetCoreMvcModule),
    typeof(AbpAutofacModule),
    typeof(LocalUserSignInModule))]
public class GeneralLedgerHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpAspNetCoreMvcOptions>(options =>
        {
            options.ConventionalControllers.Create(typeof(GeneralLedgerApplicationModule).Assembly);
            // The import options and the trial-balance fields come as form fields beside the uploaded workbook.
            options.ConventionalControllers.FormBodyBindingIgnoredTypes.Add(typeof(Payables.OpeningPayableImportOptionsDto));
            options.ConventionalControllers.FormBodyBindingIgnoredTypes.Add(typeof(OpeningBalance.CreateTrialBalanceBatchDto));
        });
        // Only the Id and UserName keys of "LocalUser" reach these options; a key left out keeps
        // the option's own default.
        Configure<MelteriaUserOptions>(context.Services.GetConfiguration().GetSection("LocalUser"));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        var app = context.GetApplicationBuilder();
        // Routing runs first so the endpoint is chosen before authentication builds the principal,
        // and authentication runs before authorization so permission checks see the signed-in user
        // rather than an anonymous one.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseConfiguredEndpoints();
    }

    /// <summary>Runs after the EF Core module has created the schema.</summary>
    public override async Task OnPostApplicationInitializationAsync(ApplicationInitializationContext context) =>
        await context.ServiceProvider.GetRequiredService<MasterdataCurrencyFeed>().PublishConfiguredCurrenciesAsync();
}
