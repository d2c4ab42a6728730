using System.Text.Json.Nodes;

namespace RenneVel.GeneralLedger.Tests;

/// <summary>Accounts, roles and balances over HTTP, for the tests that post.</summary>
public static class LedgerHelpers
{
    public static Guid Id(this JsonNode node) => node["value"]!["id"]!.GetValue<Guid>();

    /// <summary>A postable account (1 Asset, 2 Liability, 3 Equity, 4 Revenue, 5 Expense) of the given nature.</summary>
    public static async Task<Guid> AccountAsync(this HostFixture host, string code, int accountType = 1, int nature = 1, Guid? parentId = null)
    {
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/account",
            new { code, parentId, arabicName = "ح " + code, englishName = "Account " + code, defaultType = nature, accountType });
        Assert.True(created["isSuccess"]!.GetValue<bool>(), created.ToJsonString());
        return created.Id();
    }

    /// <summary>The account that carries the role: the one already assigned, else a new one of the role's nature.</summary>
    public static async Task<Guid> RoleAsync(this HostFixture host, string identifier, int accountType = 1)
    {
        var roles = await host.SendAsync(HttpMethod.Get, "/api/app/account-role");
        var role = roles["value"]!.AsArray().Single(r => r!["identifier"]!.GetValue<string>() == identifier)!;
        if (role["accountId"] is JsonValue assigned)
            return assigned.GetValue<Guid>();

        var id = await host.AccountAsync("ROLE-" + identifier, accountType, role["nature"]!.GetValue<int>());
        var result = await host.SendAsync(HttpMethod.Post, "/api/app/account-role/assign", new { identifier, accountId = id });
        Assert.True(result["isSuccess"]!.GetValue<bool>(), result.ToJsonString());
        return id;
    }

    public static async Task<decimal> BalanceAsync(this HostFixture host, Guid accountId) =>
        (await host.SendAsync(HttpMethod.Get, $"/api/app/account/{accountId}/account-balance"))["value"]!.GetValue<decimal>();

    /// <summary>The journal lines posted under a reference, as (account, debit, credit).</summary>
    public static async Task<List<(Guid Account, decimal Debit, decimal Credit)>> JournalsAsync(this HostFixture host, string referenceId)
    {
        var list = await host.SendAsync(HttpMethod.Get, $"/api/app/journal?ReferenceIdEquals={referenceId}&MaxResultCount=100");
        return list["value"]!["items"]!.AsArray().Select(j => (j!["accountId"]!.GetValue<Guid>(),
            j["debit"]?.GetValue<decimal>() ?? 0m, j["credit"]?.GetValue<decimal>() ?? 0m)).ToList();
    }
}
