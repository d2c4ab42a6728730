// Stand-in for Volo.Abp.AutoMapper (not served by the package registry): the module, its options and
// AddAutoMapperObjectMapper, over the served AutoMapper package.
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.AutoMapper;

[DependsOn(typeof(AbpObjectMappingModule))]
public class AbpAutoMapperModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IMapper>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
            var configuration = new MapperConfiguration(cfg =>
            {
                cfg.ConstructServicesUsing(sp.GetService);
                foreach (var assembly in options.Assemblies)
                {
                    cfg.AddMaps(assembly);
                }
            });
            if (options.Validate)
            {
                configuration.AssertConfigurationIsValid();
            }
            return configuration.CreateMapper(sp.GetService);
        });
    }
}

public class AbpAutoMapperOptions
{
    public List<System.Reflection.Assembly> Assemblies { get; } = new();

    public bool Validate { get; set; }

    public void AddMaps<TModule>(bool validate = false)
    {
        Assemblies.AddIfNotContains(typeof(TModule).Assembly);
        // A single module passing validate = true makes this stub check the whole mapping
        // configuration, every module's maps included, whereas ABP validates only the profiles of
        // the module that asked.
        Validate |= validate;
    }
}

public class AutoMapperAutoObjectMappingProvider<TContext>(IMapper mapper) : IAutoObjectMappingProvider<TContext>
{
    public TDestination Map<TSource, TDestination>(object source) => mapper.Map<TDestination>(source);

    public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) =>
        mapper.Map(source, destination);
}

public static class AbpAutoMapperServiceCollectionExtensions
{
    public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
    {
        services.AddTransient<IAutoObjectMappingProvider<TContext>, AutoMapperAutoObjectMappingProvider<TContext>>();
        return services;
    }
}
