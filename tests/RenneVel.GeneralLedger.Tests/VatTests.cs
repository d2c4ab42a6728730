/*
 * Checks that posting output VAT debits the insurer receivable role and credits the VAT payable
 * role, that a zero amount is refused, and that reversing the VAT adds opposite lines which bring
 * both balances back to where they started.
 */
namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class VatTests(HostFixture host)
{
    [Fact]
    public async Task Output_vat_is_posted_on_the_insurer_receivable_and_reversed()
    {
        var insurer = await host.RoleAsync("InsurerReceivable");
        var vat = await host.RoleAsync("VatOutputPayable", 2);
        // Balances are read first because the role accounts are shared with other tests.
        var (insurerBefore, vatBefore) = (await host.BalanceAsync(insurer), await host.BalanceAsync(vat));
        var input = new { vatAmount = 15m, referenceId = "VAT-INV-1", party = 2, taxPointDate = "2026-03-01T10:00:00" };

        // A zero VAT amount is refused.
        var zero = await host.SendAsync(HttpMethod.Post, "/api/app/vat-posting/output-vat", new { vatAmount = 0m, referenceId = "VAT-0", party = 2 });
        Assert.Contains("greater than zero", zero.ToJsonString());

        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/vat-posting/output-vat", input);
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        // The debit line sorts first: the insurer is debited 15 and VAT payable is credited 15.
        Assert.Equal([(insurer, 15m, 0m), (vat, 0m, 15m)], (await host.JournalsAsync("VAT-INV-1")).OrderBy(j => j.Debit == 0));
        Assert.Equal((insurerBefore + 15, vatBefore + 15), (await host.BalanceAsync(insurer), await host.BalanceAsync(vat)));

        var reversed = await host.SendAsync(HttpMethod.Post, "/api/app/vat-posting/reverse-output-vat", input);
        Assert.True(reversed["isSuccess"]!.GetValue<bool>(), reversed.ToJsonString());
        // The reversal adds two lines under the same reference rather than removing the originals,
        // giving four.
        Assert.Equal(4, (await host.JournalsAsync("VAT-INV-1")).Count);
        Assert.Equal((insurerBefore, vatBefore), (await host.BalanceAsync(insurer), await host.BalanceAsync(vat)));
    }
}
