/*
 * Covers expense categories and expenses over HTTP. A category points to a dedicated expense
 * account. An expense settled against a cash account debits that expense account and credits the
 * cash account under reference EXPENSE_{id}. The tests check that updates and deletion reverse
 * earlier postings instead of stacking them, and that missing or unsuitable input is refused.
 */
namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class ExpenseTests(HostFixture host)
{
    /// <summary>A category mapped to a new expense account, and a cash account under the cash and bank role.</summary>
    public static async Task<(Guid Category, Guid ExpenseAccount, Guid Cash)> SetUpAsync(HostFixture host, string code)
    {
        var expenseAccount = await host.AccountAsync("EXP-" + code, accountType: 5);
        // The cash account is created under the cash-and-bank role account, which therefore has
        // sub-accounts.
        var cash = await host.AccountAsync("CASH-" + code, parentId: await host.RoleAsync("CashBankAccount"));
        var category = await host.SendAsync(HttpMethod.Post, "/api/app/expense-category", new { name = "Category " + code, expenseSubAccountId = expenseAccount });
        Assert.True(category["isSuccess"]!.GetValue<bool>(), category.ToJsonString());
        return (category.Id(), expenseAccount, cash);
    }

    [Fact]
    public async Task Categories_are_created_read_listed_updated_and_deleted_and_a_nameless_one_is_refused()
    {
        var (id, account, _) = await SetUpAsync(host, "C1");
        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/expense-category/{id}");
        Assert.Equal(("Account EXP-C1", false), (fetched["value"]!["expenseSubAccountName"]!.GetValue<string>(), fetched["value"]!["hasExpenses"]!.GetValue<bool>()));

        var updated = await host.SendAsync(HttpMethod.Put, $"/api/app/expense-category/{id}", new { name = "Renamed C1", expenseSubAccountId = account });
        Assert.Equal("Renamed C1", updated["value"]!["name"]!.GetValue<string>());
        // The filter is lowercase while the stored name is "Renamed C1", so the name match ignores
        // case.
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/expense-category?Name=renamed%20c1");
        Assert.Equal(id, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        // A whitespace-only name is rejected as invalid input with 400.
        var refused = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/expense-category", new { name = " " });
        Assert.Equal(400, refused.Status);
        var notPostable = await host.SendAsync(HttpMethod.Post, "/api/app/expense-category",
            new { name = "Root", expenseSubAccountId = await host.RoleAsync("CashBankAccount") });
        Assert.Contains("cannot have sub-accounts", notPostable.ToJsonString());

        await host.SendAsync(HttpMethod.Delete, $"/api/app/expense-category/{id}");
        Assert.Contains("was not found", (await host.SendAsync(HttpMethod.Get, $"/api/app/expense-category/{id}")).ToJsonString());
    }

    [Fact]
    public async Task Expenses_post_their_journal_pair_and_an_update_or_delete_reverses_it()
    {
        var (category, expenseAccount, cash) = await SetUpAsync(host, "E1");
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/expense",
            new { amount = 80m, expenseDate = "2025-05-02", categoryId = category, settlementType = 1, cashBankAccountId = cash, payee = "Courier" });
        Assert.True(created["isSuccess"]!.GetValue<bool>(), created.ToJsonString());
        var id = created.Id();
        // The debit leg comes first: the expense account is debited 80 and the cash account is
        // credited 80.
        Assert.Equal([(expenseAccount, 80m, 0m), (cash, 0m, 80m)], (await host.JournalsAsync($"EXPENSE_{id}")).OrderBy(j => j.Debit == 0));

        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/expense/{id}");
        Assert.Equal(("Category E1", "CASH-E1"), (fetched["value"]!["categoryName"]!.GetValue<string>(), fetched["value"]!["cashBankAccountCode"]!.GetValue<string>()));
        var list = await host.SendAsync(HttpMethod.Get, $"/api/app/expense?CategoryId={category}");
        Assert.Equal(id, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        // Two updates in a row check that each one replaces the last posting: after 50 the
        // balances are 50 and -50, not 130 and -130, and after 30 they are 30 and -30.
        foreach (var amount in new[] { 50m, 30m })
        {
            var updated = await host.SendAsync(HttpMethod.Put, $"/api/app/expense/{id}",
                new { amount, expenseDate = "2025-05-03", categoryId = category, settlementType = 1, cashBankAccountId = cash });
            Assert.True(updated["isSuccess"]!.GetValue<bool>(), updated.ToJsonString());
            Assert.Equal((amount, -amount), (await host.BalanceAsync(expenseAccount), await host.BalanceAsync(cash)));
        }
        await host.SendAsync(HttpMethod.Delete, $"/api/app/expense/{id}");
        Assert.Contains("was not found", (await host.SendAsync(HttpMethod.Get, $"/api/app/expense/{id}")).ToJsonString());
        // Deletion reverses the remaining pair, so both fresh accounts return to zero.
        Assert.Equal((0m, 0m), (await host.BalanceAsync(expenseAccount), await host.BalanceAsync(cash)));

        // Settlement type 1 is the one the earlier requests paired with cashBankAccountId; sent
        // without it, the request is refused with 400.
        var noCash = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/expense",
            new { amount = 5m, expenseDate = "2025-05-02", categoryId = category, settlementType = 1 });
        Assert.Equal(400, noCash.Status);
    }
}
