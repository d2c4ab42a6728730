/*
 * Checks the doubtful-claims provision flow. Two insurer charges are posted in 2021, and the
 * provision is then previewed, posted, posted again and previewed for an earlier date. The same
 * input object is used for the preview and the post, so both must agree on the target. Expected
 * totals assume that only these two charges are open under the insurer receivable at the 2021
 * dates used.
 */
namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class ProvisionTests(HostFixture host)
{
    [Fact]
    public async Task The_allowance_is_previewed_from_the_insurance_aging_and_its_increment_posted_once()
    {
        // The payer is created under the InsurerReceivable role account, so its charges fall into
        // the insurance aging that the provision reads.
        var payer = await host.AccountAsync("PR-PAYER", parentId: await host.RoleAsync("InsurerReceivable"));
        var revenue = await host.AccountAsync("PR-REV", 4, 2);
        var expense = await host.RoleAsync("BadDebtExpense", 5);
        var allowance = await host.RoleAsync("AllowanceForDoubtfulClaims");
        // The charges are aged as of 2021-06-30. The 10000 from 2021-06-20 is 10 days old, and the
        // 2000 from 2021-02-01 is well past 90 days.
        foreach (var (date, amount) in new[] { ("2021-06-20", 10000m), ("2021-02-01", 2000m) })
            await host.SendAsync(HttpMethod.Post, "/api/app/journal", new[]
            {
                new { accountId = payer, requestDate = date, debit = (decimal?)amount, credit = (decimal?)null, referenceId = "PR-INV" },
                new { accountId = revenue, requestDate = date, debit = (decimal?)null, credit = (decimal?)amount, referenceId = "PR-INV" }
            });
        var input = new { asOf = "2021-06-30", currentRatePercent = 1m, over90RatePercent = 50m };
        // The host is shared across the collection, so the role accounts may already carry
        // balances; later checks compare against these starting values.
        var before = (await host.BalanceAsync(expense), await host.BalanceAsync(allowance));

        var preview = (await host.SendAsync(HttpMethod.Post, "/api/app/doubtful-claims-provision/preview", input))["value"]!;
        // The target is 1% of the current 10000 (100) plus 50% of the over-90 2000 (1000), which
        // gives 1100. No allowance exists yet, so the whole 1100 is the increment.
        Assert.Equal((1100m, 0m, 1100m), (preview["targetAllowance"]!.GetValue<decimal>(),
            preview["currentAllowance"]!.GetValue<decimal>(), preview["increment"]!.GetValue<decimal>()));

        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/doubtful-claims-provision", input);
        Assert.True(posted["value"]!["posted"]!.GetValue<bool>(), posted.ToJsonString());
        // The journal reference is built from the as-of date. OrderBy on Debit == 0 puts the debit
        // line first because false sorts before true, so expense is debited and the allowance is
        // credited.
        Assert.Equal([(expense, 1100m, 0m), (allowance, 0m, 1100m)], (await host.JournalsAsync("doubtful_provision_20210630")).OrderBy(j => j.Debit == 0));
        Assert.Equal((before.Item1 + 1100, before.Item2 + 1100), (await host.BalanceAsync(expense), await host.BalanceAsync(allowance)));

        // A second post for the same date finds the allowance already at target, so the increment
        // is 0 and nothing is posted.
        var again = await host.SendAsync(HttpMethod.Post, "/api/app/doubtful-claims-provision", input);
        Assert.Equal((0m, false), (again["value"]!["increment"]!.GetValue<decimal>(), again["value"]!["posted"]!.GetValue<bool>()));

        // At 2021-05-31 the 10000 charge does not exist yet and the 2000 is still over 90 days
        // old, giving a target of 1000. The provision dated 2021-06-30 does not count toward the
        // current allowance here.
        var earlier = (await host.SendAsync(HttpMethod.Post, "/api/app/doubtful-claims-provision/preview", input with { asOf = "2021-05-31" }))["value"]!;
        Assert.Equal((1000m, 0m), (earlier["targetAllowance"]!.GetValue<decimal>(), earlier["currentAllowance"]!.GetValue<decimal>()));
    }
}
