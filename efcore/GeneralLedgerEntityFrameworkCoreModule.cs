/*
 * Connects the general ledger model to PostgreSQL through ABP. The Npgsql timestamp switch is set
 * first; then the DbContext and one default repository per entity type are registered, and at
 * start-up the schema is created if the database has none.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.DependencyInjection;
using Volo.Abp.EntityFrameworkCore.PostgreSql;
using Volo.Abp.Modularity;

namespace RenneVel.GeneralLedger.EntityFrameworkCore;

[DependsOn(typeof(GeneralLedgerDomainModule), typeof(AbpEntityFrameworkCorePostgreSqlModule))]
public class GeneralLedgerEntityFrameworkCoreModule : AbpModule
{
    /// <summary>
    /// Runs before ConfigureServices, so the switch is already in place when Npgsql is configured.
    /// </summary>
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // The code keeps local and unspecified DateTime values; store them as they are.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<GeneralLedgerDbContext>();
        var repositories = new AbpDbContextRegistrationOptions(typeof(GeneralLedgerDbContext), context.Services);
        // includeAllEntities also covers types that are not aggregate roots, such as batch lines.
        repositories.AddDefaultRepositories(includeAllEntities: true);
        new ModelRepositoryRegistrar(repositories).AddRepositories();
        Configure<AbpDbContextOptions>(options => options.UseNpgsql());
    }

    /// <summary>Creates the schema on a new database.</summary>
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // The DbContext is scoped, so it is resolved inside a scope created here and disposed
        // afterwards.
        using var scope = context.ServiceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<GeneralLedgerDbContext>();
        // If the database already has tables, EnsureCreatedAsync leaves it unchanged, so later
        // model changes are not applied to it.
        await dbContext.Database.EnsureCreatedAsync();
    }
}

/// <summary>Registers a default repository for every entity of the model, which has no DbSet properties.</summary>
public class ModelRepositoryRegistrar(AbpDbContextRegistrationOptions options) : EfCoreRepositoryRegistrar(options)
{
    protected override IEnumerable<Type> GetEntityTypes(Type dbContextType) => GeneralLedgerDbContext.EntityTypes;
}
