/*
 * Drives the account, account-hierarchy and account-role endpoints through the shared HostFixture
 * of HostCollection, reading the result envelope (isSuccess, value, errors) that host.SendAsync
 * returns, and checks the local currency copy that distributed currency events keep. The tests
 * share one host, so state one test leaves behind stays visible to the others. For that reason the
 * currency test puts its currency back in a finally block, and each test uses its own account
 * codes.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.LocalEvents;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class AccountTests(HostFixture host)
{
    private static readonly Guid CurrencyId = Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7");

    /// <summary>
    /// englishName is "Account " + code, which is why the fetch after renaming to A-101 expects
    /// "Account A-101".
    /// </summary>
    private static object Account(string code, Guid? parentId = null) => new
    {
        code, parentId, arabicName = "ح " + code, englishName = "Account " + code, defaultType = 1, accountType = 1
    };

    [Fact]
    public async Task A_published_currency_is_kept_locally_and_without_one_an_account_is_refused()
    {
        var bus = host.Factory.Services.GetRequiredService<IDistributedEventBus>();
        // Every event carries the same currency id and differs only in name and version, so all
        // three events act on one stored row.
        CurrencyEto Eto(string name, int version) => new() { Id = CurrencyId, Code = "SAR", Name = name, ExchangeRate = 1, IsDefault = true, IsActive = true, EntityVersion = version };
        await bus.PublishAsync(new EntityCreatedEto<CurrencyEto>(Eto("Saudi riyal", 1)));
        await bus.PublishAsync(new EntityUpdatedEto<CurrencyEto>(Eto("Riyal", 2)));

        var currencies = host.Factory.Services.GetRequiredService<IRepository<CurrencyEntity, Guid>>();
        var currency = await currencies.GetAsync(CurrencyId);
        // The created event finds the row already stored at start-up, and the updated event then
        // applies, leaving name "Riyal" at version 2.
        Assert.Equal(("Riyal", 2), (currency.Name, currency.EntityVersion));

        // While master data has deleted its one currency, an account is refused as a failed result.
        await bus.PublishAsync(new EntityDeletedEto<CurrencyEto>(Eto("Riyal", 3)));
        // The finally block publishes a new created event for the currency, so later tests can
        // still create accounts even if this assertion fails.
        try
        {
            var refused = await host.SendAsync(HttpMethod.Post, "/api/app/account", Account("C-1"));
            Assert.Equal("No currency is set up.", refused["errors"]![0]!["message"]!.GetValue<string>());
        }
        finally
        {
            await bus.PublishAsync(new EntityCreatedEto<CurrencyEto>(Eto("Saudi riyal", 1)));
        }
    }

    [Fact]
    public async Task Accounts_are_created_read_updated_listed_and_deleted()
    {
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/account", Account("A-100"));
        Assert.True(created["isSuccess"]!.GetValue<bool>(), created.ToJsonString());
        var id = created["value"]!["id"]!.GetValue<Guid>();
        // The currency is the one of the master-data stand-in's configuration, published when the host started.
        var account = await host.Factory.Services.GetRequiredService<IRepository<AccountEntity, Guid>>().GetAsync(id);
        Assert.Equal((CurrencyId, "SAR"), (account.CurrencyId, account.CurrencyCode));

        // The PUT sends the full body again with only the code changed, from A-100 to A-101.
        var updated = await host.SendAsync(HttpMethod.Put, $"/api/app/account/{id}", Account("A-101"));
        Assert.Equal("A-101", updated["value"]!["code"]!.GetValue<string>());
        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/account/{id}");
        Assert.Equal("Account A-101", fetched["value"]!["englishName"]!.GetValue<string>());

        // Single() requires exactly one account with code A-101 and account type 1, which holds
        // only while no other test uses that code.
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/account?Code=A-101&AccountType=1&MaxResultCount=5");
        Assert.Equal(id, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        // A fresh account with no entries has a balance of 0.
        var balance = await host.SendAsync(HttpMethod.Get, $"/api/app/account/{id}/account-balance");
        Assert.Equal(0m, balance["value"]!.GetValue<decimal>());

        await host.SendAsync(HttpMethod.Delete, $"/api/app/account/{id}");
        // After the delete, filtering by the same code returns no items.
        var after = await host.SendAsync(HttpMethod.Get, "/api/app/account?Code=A-101");
        Assert.True(after["value"]!["items"]!.AsArray().Count == 0, after.ToJsonString());
    }

    [Fact]
    public async Task Get_or_create_by_identifier_creates_once_under_the_parent_role_and_restores_a_deleted_one()
    {
        var parent = await host.SendAsync(HttpMethod.Get, "/api/app/account/or-create-by-identifier?identifier=PatientReceivables");
        var child = await host.SendAsync(HttpMethod.Get,
            "/api/app/account/or-create-by-identifier?identifier=patient_77&name=Patient%2077&parentIdentifier=PatientReceivables");
        // The child is placed under the account that the PatientReceivables call returned, found
        // through parentIdentifier.
        Assert.Equal(parent["value"]!["id"]!.GetValue<Guid>(), child["value"]!["parentId"]!.GetValue<Guid>());
        var id = child["value"]!["id"]!.GetValue<Guid>();

        var again = await host.SendAsync(HttpMethod.Get, "/api/app/account/or-create-by-identifier?identifier=patient_77");
        // A second call with only the identifier gives back the same id, so no second account is
        // created.
        Assert.Equal(id, again["value"]!["id"]!.GetValue<Guid>());

        await host.SendAsync(HttpMethod.Delete, $"/api/app/account/{id}");
        var restored = await host.SendAsync(HttpMethod.Get, "/api/app/account/or-create-by-identifier?identifier=patient_77");
        // After a delete, the same call restores the deleted account under its old id instead of
        // creating a new one.
        Assert.Equal(id, restored["value"]!["id"]!.GetValue<Guid>());

        var missingParent = await host.SendAsync(HttpMethod.Get,
            "/api/app/account/or-create-by-identifier?identifier=x_1&parentIdentifier=NoSuchRole");
        // An unknown parentIdentifier yields a failed result, not an HTTP error.
        Assert.False(missingParent["isSuccess"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Tree_nodes_are_created_updated_shown_and_deleted_and_a_parent_with_children_stays()
    {
        var root = await host.SendAsync(HttpMethod.Post, "/api/app/account-hierarchy/node",
            new { code = "T-1", englishName = "Tree root", arabicName = "جذر", defaultType = 1, accountType = 1, isPostable = false });
        Assert.True(root["isSuccess"]!.GetValue<bool>(), root.ToJsonString());
        var rootId = root["value"]!["id"]!.GetValue<Guid>();
        var leaf = await host.SendAsync(HttpMethod.Post, "/api/app/account-hierarchy/node",
            new { code = "T-11", englishName = "Tree leaf", arabicName = "ورقة", parentId = rootId, defaultType = 1, accountType = 1, isPostable = true });
        var leafId = leaf["value"]!["id"]!.GetValue<Guid>();

        var renamed = await host.SendAsync(HttpMethod.Put, $"/api/app/account-hierarchy/{leafId}/node",
            new { code = "T-12", englishName = "Leaf renamed", arabicName = "ورقة", parentId = rootId, defaultType = 1, isPostable = true });
        Assert.True(renamed["isSuccess"]!.GetValue<bool>(), renamed.ToJsonString());

        var tree = await host.SendAsync(HttpMethod.Get, "/api/app/account-hierarchy/tree");
        Assert.Contains("Leaf renamed", tree.ToJsonString());

        // The root still has the leaf under it, so its delete is refused. Once the leaf is
        // deleted, the leaf's own delete has succeeded.
        var refused = await host.SendAsync(HttpMethod.Delete, $"/api/app/account-hierarchy/{rootId}/node");
        Assert.False(refused["isSuccess"]!.GetValue<bool>());
        var deleted = await host.SendAsync(HttpMethod.Delete, $"/api/app/account-hierarchy/{leafId}/node");
        Assert.True(deleted["isSuccess"]!.GetValue<bool>(), deleted.ToJsonString());

        // The root survived its refused delete, so posting code T-1 again is a duplicate and
        // fails.
        var duplicate = await host.SendAsync(HttpMethod.Post, "/api/app/account-hierarchy/node",
            new { code = "T-1", englishName = "Again", arabicName = "ثانية", defaultType = 1, accountType = 1 });
        Assert.False(duplicate["isSuccess"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Roles_are_listed_and_assigned_only_to_an_account_of_their_nature()
    {
        var account = await host.SendAsync(HttpMethod.Post, "/api/app/account", Account("R-1"));
        var id = account["value"]!["id"]!.GetValue<Guid>();

        // With defaultType 1 and accountType 1 from Account, the account fits InventoryAsset but
        // not AccumulatedDepreciation, and the mismatch comes back as a message in the envelope.
        var wrongNature = await host.SendAsync(HttpMethod.Post, "/api/app/account-role/assign", new { identifier = "AccumulatedDepreciation", accountId = id });
        Assert.Contains("does not match the role", wrongNature.ToJsonString());

        var assigned = await host.SendAsync(HttpMethod.Post, "/api/app/account-role/assign", new { identifier = "InventoryAsset", accountId = id });
        Assert.True(assigned["isSuccess"]!.GetValue<bool>(), assigned.ToJsonString());

        var roles = await host.SendAsync(HttpMethod.Get, "/api/app/account-role");
        // Single() expects one role row per identifier, and that row now points at the account
        // just assigned.
        var row = roles["value"]!.AsArray().Single(r => r!["identifier"]!.GetValue<string>() == "InventoryAsset")!;
        Assert.Equal(id, row["accountId"]!.GetValue<Guid>());
    }
}
