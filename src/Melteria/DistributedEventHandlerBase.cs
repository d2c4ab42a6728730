/*
 * Runs a subclass's ProcessEventAsync for each distributed event inside a logging scope, with the
 * ambient tenant switched to the one the event names or identifies. Events that implement
 * IEventWithMelteriaUser also run as the user configured in MelteriaUserOptions. Every service is
 * read through LazyServiceProvider, so that property must be set before HandleEventAsync runs. Any
 * failure is logged as critical and rethrown to the event bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Masterdata.Common;
using Melteria.Masterdata.Domain.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;
using Volo.Abp.Validation;

namespace Melteria;

public abstract class DistributedEventHandlerBase<TClass, TEto> : IDistributedEventHandler<TEto>, ITransientDependency where TEto : IBaseArgsEto
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    /// <summary>
    /// Resolved through the lazy provider on each access; the log category is TClass, so entries
    /// are attributed to the concrete handler rather than to this base.
    /// </summary>
    protected ILogger<TClass> Logger => LazyServiceProvider.LazyGetRequiredService<ILogger<TClass>>();

    protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

    protected ICurrentPrincipalAccessor CurrentPrincipalAccessor =>
        LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();

    protected MelteriaUserOptions MelteriaUserOptions =>
        LazyServiceProvider.LazyGetRequiredService<IOptions<MelteriaUserOptions>>().Value;

    protected ITenantStore TenantStore => LazyServiceProvider.LazyGetRequiredService<ITenantStore>();

    private string HandlerTypeName => typeof(TClass).Name;

    private string EventTypeName => typeof(TEto).Name;

    [UnitOfWork]
    public virtual async Task HandleEventAsync(TEto eventData)
    {
        // Every entry logged inside this block carries the HandlerName and CorrelationId pairs
        // built by GetScopeInformation.
        using (Logger.BeginScope(GetScopeInformation(eventData)))
        {
            try
            {
                Logger.LogDebug("{service} Begin, Service : {service}, Method : {method}", HandlerTypeName,
                    HandlerTypeName, nameof(HandleEventAsync));
                Logger.LogDebug("{service} Begin, Service : {service}, Method : {method}", HandlerTypeName,
                    HandlerTypeName, nameof(HandleEventAsync));
                // Stays null when the event carries neither a tenant name nor an id, and
                // CurrentTenant.Change(null) then runs the processing in the host context.
                TenantConfiguration tenant = null;
                //Resolve tenant
                if (eventData is IEventWithTenantName eventWithTenantName)
                {
                    tenant = await TenantStore.FindAsync(eventWithTenantName.TenantName);
                }
                else if (eventData is IEventWithTenantId eventWithTenantId)
                {
                    // A null TenantId becomes Guid.Empty, so the Guid overload of FindAsync is
                    // always the one called here.
                    tenant = await TenantStore.FindAsync(eventWithTenantId.TenantId ?? Guid.Empty);
                }

                // Disposing both scopes restores the previous tenant and principal even when
                // ProcessEventAsync throws; a using over null is legal and disposes nothing, so
                // unmarked events keep the current principal.
                using (CurrentTenant.Change(tenant?.Id))
                using (eventData is IEventWithMelteriaUser
                    ? CurrentPrincipalAccessor.Change(new Guid(MelteriaUserOptions.Id), MelteriaUserOptions.UserName)
                    : null)
                {
                    await ProcessEventAsync(eventData);
                }

                // Reached only after processing succeeds, so failed events are never serialized
                // here.
                Logger.LogDebug("Event data : {eventData} Sent: {event} From Service : {service}, Method : {method}",
                    JsonConvert.SerializeObject(eventData), EventTypeName, HandlerTypeName, nameof(HandleEventAsync));
                Logger.LogDebug("{service} End, Service : {service}, Method : {method}", HandlerTypeName,
                    HandlerTypeName, nameof(HandleEventAsync));
            }
            catch (Exception e)
            {
                // Both branches end in a bare throw, which keeps the stack trace and lets the
                // event bus see the failure.
                switch (e)
                {
                    case AbpValidationException validationException:
                        // Validation messages are comma-joined, e.g. errors "Name required" and
                        // "Code too long" log as "Name required,Code too long".
                        Logger.LogCritical(e,
                            "This Error {error} was Detected In Service : {service}, Method : {method}",
                            string.Join(",",
                                validationException.ValidationErrors.Select(x => x.ErrorMessage)),
                            HandlerTypeName, nameof(HandleEventAsync));
                        throw;
                    default:
                        Logger.LogCritical(e,
                            "This Error {error} was Detected In Service : {service}, Method : {method}", e.Message,
                            HandlerTypeName, nameof(HandleEventAsync));
                        throw;
                }
            }
        }
    }

    /// <summary>
    /// A new GUID per call gives each handled event its own CorrelationId; overrides can add
    /// event-specific keys.
    /// </summary>
    protected virtual Dictionary<string, string> GetScopeInformation(TEto eventData)
    {
        return new Dictionary<string, string>
        {
            { "HandlerName", HandlerTypeName },
            { "CorrelationId", Guid.NewGuid().ToString() },
        };
    }

    /// <summary>
    /// Subclasses put the actual handling here; by then the tenant and, for marked events, the
    /// principal are already switched.
    /// </summary>
    [UnitOfWork]
    public abstract Task ProcessEventAsync(TEto eventData);
}
