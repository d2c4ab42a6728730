/*
 * Checks that the in-process host starts: a scope resolves the supplier directory as
 * EmptySupplierDirectory, and the API-definition endpoint returns an abp module entry.
 */
using Microsoft.Extensions.DependencyInjection;
using RenneVel.GeneralLedger.Suppliers;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class HostTests(HostFixture host)
{
    [Fact]
    public async Task Host_starts_and_serves_the_application()
    {
        using var scope = host.Factory.Services.CreateScope();
        Assert.IsType<EmptySupplierDirectory>(scope.ServiceProvider.GetRequiredService<ISupplierDirectory>());

        var definition = await host.SendAsync(HttpMethod.Get, "/api/abp/api-definition");
        Assert.NotNull(definition["modules"]?["abp"]);
    }
}
