/*
 * Checks the receipt-account lifecycle: picking a postable account, refusing bad or duplicate
 * input, reading, filtering, and deactivating, which removes the entry from the active lookup.
 */
namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class ReceiptAccountTests(HostFixture host)
{
    [Fact]
    public async Task Receipt_accounts_are_created_on_a_postable_account_read_listed_and_updated()
    {
        var till = await host.AccountAsync("RA-TILL");
        var role = await host.RoleAsync("CashOverShort", 5);
        // The postable-accounts list includes the plain account but leaves out the one created
        // through RoleAsync.
        var postable = (await host.SendAsync(HttpMethod.Get, "/api/app/receipt-account/postable-accounts")).ToJsonString();
        Assert.Contains(till.ToString(), postable);
        Assert.DoesNotContain(role.ToString(), postable);

        // Pointing a receipt account at the role account is refused with a message about roles.
        var refused = await host.SendAsync(HttpMethod.Post, "/api/app/receipt-account", new { displayName = "Role", accountId = role });
        Assert.Contains("postable account without a role", refused.ToJsonString());

        // The display name is sent with surrounding spaces, and the stored name comes back
        // trimmed.
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/receipt-account", new { displayName = "  Front desk ", accountId = till });
        Assert.Equal("Front desk", created["value"]!["displayName"]!.GetValue<string>());
        var id = created.Id();
        // A second receipt account with the same name on the same account is refused.
        var duplicate = await host.SendAsync(HttpMethod.Post, "/api/app/receipt-account", new { displayName = "Front desk", accountId = till });
        Assert.Contains("already has this name", duplicate.ToJsonString());

        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/receipt-account/{id}");
        // The account name is the host's generated name for the code RA-TILL.
        Assert.Equal("Account RA-TILL", fetched["value"]!["accountName"]!.GetValue<string>());
        // The list filters by a partial display name plus the active flag and must return exactly
        // the one created record.
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/receipt-account?DisplayName=Front&IsActive=true");
        Assert.Equal(id, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());
        Assert.Contains("Front desk", (await host.SendAsync(HttpMethod.Get, "/api/app/receipt-account/active-lookup")).ToJsonString());

        // The update renames the record and deactivates it. The active lookup then no longer
        // contains the new name.
        var updated = await host.SendAsync(HttpMethod.Put, "/api/app/receipt-account", new { id, displayName = "Back desk", isActive = false });
        Assert.Equal("Back desk", updated["value"]!["displayName"]!.GetValue<string>());
        Assert.DoesNotContain("Back desk", (await host.SendAsync(HttpMethod.Get, "/api/app/receipt-account/active-lookup")).ToJsonString());
    }
}
