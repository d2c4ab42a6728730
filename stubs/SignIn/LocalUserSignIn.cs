// Stand-in for the sign-in service (not rebuilt): signs each request in as the one local user named in
// the "LocalUser" configuration section (id, user name, tenant, branch) and grants that user every
// permission the application defines, less those listed in "LocalUser:RefusedPermissions"; a permission
// name that no definition holds stays refused.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;

namespace RenneVel.GeneralLedger.Stubs.SignIn;

[DependsOn(typeof(AbpAuthorizationModule))]
public class LocalUserSignInModule : AbpModule
{
    public const string Scheme = "LocalUser";

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAuthentication(Scheme)
            .AddScheme<AuthenticationSchemeOptions, LocalUserAuthenticationHandler>(Scheme, null);
        Configure<AbpPermissionOptions>(options => options.ValueProviders.Add<LocalUserPermissionValueProvider>());
    }
}

public class LocalUserAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>
    /// Unlike a real sign-in, this reads no credential from the request. Every call is
    /// authenticated as the configured user and never fails.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var user = configuration.GetSection("LocalUser");
        var claims = new List<Claim>
        {
            new(AbpClaimTypes.UserId, user["Id"] ?? Guid.Empty.ToString()),
            new(AbpClaimTypes.UserName, user["UserName"] ?? "admin")
        };
        if (!string.IsNullOrWhiteSpace(user["TenantId"]))
        {
            claims.Add(new Claim(AbpClaimTypes.TenantId, user["TenantId"]!));
        }
        if (!string.IsNullOrWhiteSpace(user["BranchId"]))
        {
            claims.Add(new Claim("branch_id", user["BranchId"]!));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
    }
}

public class LocalUserPermissionValueProvider(IPermissionStore permissionStore, IConfiguration configuration)
    : PermissionValueProvider(permissionStore)
{
    public override string Name => LocalUserSignInModule.Scheme;

    public override Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context) =>
        Task.FromResult(context.Principal?.FindFirst(AbpClaimTypes.UserId) != null
            && configuration.GetSection("LocalUser:RefusedPermissions").Get<string[]>()?.Contains(context.Permission.Name) != true
            ? PermissionGrantResult.Granted
            : PermissionGrantResult.Undefined);

    public override async Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context)
    {
        var result = new MultiplePermissionGrantResult();
        foreach (var permission in context.Permissions)
        {
            result.Result[permission.Name] = await CheckAsync(
                new PermissionValueCheckContext(permission, context.Principal));
        }
        return result;
    }
}
