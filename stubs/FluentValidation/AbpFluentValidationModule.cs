// Stand-in for Volo.Abp.FluentValidation (not served by the package registry): registers the
// FluentValidation validators of each module and runs them in ABP's object validation, so an
// app-service input that a validator refuses fails with AbpValidationException (HTTP 400). ABP's validation
// module adds FluentObjectValidationContributor to its contributors itself, as it does every registered one.
using System.ComponentModel.DataAnnotations;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;

namespace Volo.Abp.FluentValidation;

[DependsOn(typeof(AbpValidationModule))]
public class AbpFluentValidationModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddConventionalRegistrar(new AbpFluentValidationConventionalRegistrar());
    }
}

public class AbpFluentValidationConventionalRegistrar : ConventionalRegistrarBase
{
    public override void AddType(IServiceCollection services, Type type)
    {
        if (IsConventionalRegistrationDisabled(type) || !type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition)
        {
            return;
        }

        foreach (var validatorType in type.GetInterfaces()
                     .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
        {
            services.TryAddEnumerable(ServiceDescriptor.Transient(validatorType, type));
        }
    }
}

public class FluentObjectValidationContributor(IServiceProvider serviceProvider)
    : IObjectValidationContributor, ITransientDependency
{
    public async Task AddErrorsAsync(ObjectValidationContext context)
    {
        if (context.ValidatingObject == null)
        {
            return;
        }

        var validatorType = typeof(IValidator<>).MakeGenericType(context.ValidatingObject.GetType());
        foreach (IValidator validator in serviceProvider.GetServices(validatorType))
        {
            var result = await validator.ValidateAsync(
                new ValidationContext<object>(context.ValidatingObject));
            context.Errors.AddRange(result.Errors.Select(e =>
                new ValidationResult(e.ErrorMessage, new[] { e.PropertyName })));
        }
    }
}
