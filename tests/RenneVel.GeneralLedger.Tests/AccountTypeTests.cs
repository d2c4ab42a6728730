using System.Net;
using System.Net.Http.Json;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class AccountTypeTests(HostFixture host)
{
    [Fact]
    public async Task Account_types_are_created_read_listed_and_deleted()
    {
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/account-type", new { name = "Current assets" });
        Assert.True(created["isSuccess"]!.GetValue<bool>());
        var id = created["value"]!["id"]!.GetValue<int>();

        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/account-type/{id}");
        Assert.Equal("Current assets", fetched["value"]!["name"]!.GetValue<string>());

        var list = await host.SendAsync(HttpMethod.Get, "/api/app/account-type?Name=Current&MaxResultCount=10");
        Assert.Contains(list["value"]!["items"]!.AsArray(), i => i!["id"]!.GetValue<int>() == id);

        var selectTwo = await host.SendAsync(HttpMethod.Get, "/api/app/account-type/account-types-select-two-list");
        Assert.Contains(selectTwo["value"]!.AsArray(), i => i!["text"]!.GetValue<string>() == "Current assets");

        await host.SendAsync(HttpMethod.Delete, $"/api/app/account-type/{id}");
        var after = await host.SendAsync(HttpMethod.Get, "/api/app/account-type?Name=Current");
        Assert.DoesNotContain(after["value"]!["items"]!.AsArray(), i => i!["id"]!.GetValue<int>() == id);
    }

    [Fact]
    public async Task An_account_type_without_a_name_is_refused_by_its_validator()
    {
        var response = await host.Client.PostAsJsonAsync("/api/app/account-type", new { name = " " });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Name is required for Account Type.", await response.Content.ReadAsStringAsync());
    }
}
