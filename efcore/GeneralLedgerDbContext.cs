using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace RenneVel.GeneralLedger.EntityFrameworkCore;

[ConnectionStringName("Default")]
public class GeneralLedgerDbContext(DbContextOptions<GeneralLedgerDbContext> options)
    : AbpDbContext<GeneralLedgerDbContext>(options)
{
    /// <summary>Every entity class of the domain layer, each mapped to a table of its own name.</summary>
    public static IEnumerable<Type> EntityTypes => typeof(GeneralLedgerDomainModule).Assembly.GetTypes()
        .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType && typeof(IEntity).IsAssignableFrom(t));

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Entities are added before ABP's own model pass, which sets their soft-delete and tenant filters.
        foreach (var type in EntityTypes)
        {
            builder.Entity(type, b =>
            {
                b.ToTable(type.Name.EndsWith("Entity") ? type.Name[..^"Entity".Length] : type.Name);
                b.ConfigureByConvention();
            });
        }
        builder.ApplyConfigurationsFromAssembly(typeof(GeneralLedgerDbContext).Assembly);
        base.OnModelCreating(builder);
    }
}
