/*
 * Tests payment instruments over HTTP. A bank account made under the CashBankAccount role account
 * is offered for settlement, while one outside it is not. Creation is refused for the outside
 * account and for a reused handle. The instrument is then read, listed, found among the active
 * ones, and finally renamed and deactivated.
 */
namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class PaymentInstrumentTests(HostFixture host)
{
    [Fact]
    public async Task Instruments_are_created_on_an_eligible_account_read_listed_and_updated()
    {
        var cashRoot = await host.RoleAsync("CashBankAccount");
        var bank = await host.AccountAsync("PI-BANK", parentId: cashRoot);
        var outside = await host.AccountAsync("PI-OUT");

        // instrumentType 1 is used throughout, and the lists are searched as raw JSON for the
        // account ids.
        var eligible = await host.SendAsync(HttpMethod.Get, "/api/app/payment-instrument/settlement-accounts?instrumentType=1");
        Assert.Contains(bank.ToString(), eligible.ToJsonString());
        Assert.DoesNotContain(outside.ToString(), eligible.ToJsonString());

        var refused = await host.SendAsync(HttpMethod.Post, "/api/app/payment-instrument",
            new { instrumentType = 1, displayName = "Bad", handle = "pi-bad", settlementAccountId = outside });
        Assert.Contains("cannot settle", refused.ToJsonString());

        var created = await host.SendAsync(HttpMethod.Post, "/api/app/payment-instrument",
            new { instrumentType = 1, displayName = "Main bank", handle = "pi-bank", settlementAccountId = bank, requireProof = true });
        Assert.True(created["isSuccess"]!.GetValue<bool>(), created.ToJsonString());
        var id = created.Id();
        // The handle pi-bank is already taken, so a second instrument with it is refused.
        var duplicate = await host.SendAsync(HttpMethod.Post, "/api/app/payment-instrument",
            new { instrumentType = 1, displayName = "Again", handle = "pi-bank", settlementAccountId = bank });
        Assert.Contains("already uses this handle", duplicate.ToJsonString());

        // The read returns the settlement account's name alongside its id.
        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/payment-instrument/{id}");
        Assert.Equal("Account PI-BANK", fetched["value"]!["settlementAccountName"]!.GetValue<string>());
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/payment-instrument?DisplayName=Main&InstrumentType=1");
        Assert.Equal(id, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());
        Assert.Contains("pi-bank", (await host.SendAsync(HttpMethod.Get, "/api/app/payment-instrument/active")).ToJsonString());

        // The update sends no handle, yet the handle stays pi-bank, and with isActive false the
        // instrument drops out of the active list.
        var updated = await host.SendAsync(HttpMethod.Put, "/api/app/payment-instrument",
            new { id, displayName = "Old bank", isActive = false });
        Assert.Equal(("Old bank", "pi-bank"), (updated["value"]!["displayName"]!.GetValue<string>(), updated["value"]!["handle"]!.GetValue<string>()));
        Assert.DoesNotContain("pi-bank", (await host.SendAsync(HttpMethod.Get, "/api/app/payment-instrument/active")).ToJsonString());
    }
}
