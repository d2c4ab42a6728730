/*
 * Exercises the account-type endpoints: it creates, reads, filters, lists for selection and
 * deletes a type through the shared host. It also checks that a blank name is refused by the
 * FluentValidation validator with HTTP 400 and ABP's error body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class AccountTypeTests(HostFixture host)
{
    [Fact]
    public async Task Account_types_are_created_read_listed_and_deleted()
    {
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/account-type", new { name = "Current assets" });
        Assert.True(created["isSuccess"]!.GetValue<bool>());
        // Account-type ids are integers, unlike the Guid ids of accounts.
        var id = created["value"]!["id"]!.GetValue<int>();

        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/account-type/{id}");
        Assert.Equal("Current assets", fetched["value"]!["name"]!.GetValue<string>());

        // The Name filter matches on part of the name, since "Current" finds "Current assets".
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
        // This posts through the raw client rather than SendAsync so the status code and ABP's
        // error body can be read.
        var response = await host.Client.PostAsJsonAsync("/api/app/account-type", new { name = " " });
        // A name of only whitespace counts as missing, so the validator refuses it.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var error = JsonNode.Parse(await response.Content.ReadAsStringAsync())!["error"]!;
        // Each validator runs once: its message stands once in the details and once among the errors.
        Assert.Single(Regex.Matches(error["details"]!.GetValue<string>(), "Name is required for Account Type."));
        Assert.Equal("Name is required for Account Type.", error["validationErrors"]!.AsArray().Single()!["message"]!.GetValue<string>());
    }
}
