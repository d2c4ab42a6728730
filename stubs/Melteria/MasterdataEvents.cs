// Stand-in for Melteria.Masterdata's event contracts (outside code, not served): the marker interfaces
// that the event-handler bases read to pick the tenant and the acting user of an event, and the
// options naming the system user, and the change of acting user.
namespace Melteria.Masterdata.Common
{
    public interface IBaseArgsEto
    {
    }

    public interface IEventWithTenantName
    {
        string TenantName { get; }
    }

    public interface IEventWithTenantId
    {
        Guid? TenantId { get; }
    }

    public interface IEventWithMelteriaUser
    {
    }

    public class EventUser
    {
        public Guid Id { get; set; }

        public string UserName { get; set; } = string.Empty;
    }

    public interface IEventWithCurrentUser
    {
        EventUser CurrentUser { get; }
    }
}

namespace Melteria.Masterdata.Domain.Extensions
{
    using System.Security.Claims;
    using Volo.Abp.Security.Claims;

    public static class CurrentPrincipalAccessorExtensions
    {
        /// <summary>Acts as the given user until the returned scope is disposed.</summary>
        public static IDisposable Change(this ICurrentPrincipalAccessor accessor, Guid userId, string userName) =>
            accessor.Change(new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(AbpClaimTypes.UserId, userId.ToString()),
                new Claim(AbpClaimTypes.UserName, userName)
            }, "Event")));
    }

    public class MelteriaUserOptions
    {
        public string Id { get; set; } = Guid.Empty.ToString();

        public string UserName { get; set; } = "system";
    }
}
