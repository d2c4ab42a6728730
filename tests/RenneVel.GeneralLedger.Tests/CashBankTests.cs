/*
 * Exercises the cash-and-bank endpoints through the shared host: creating and listing cash
 * accounts, funding them from capital, moving a branch deposit in, settling a card batch and
 * cashing out a wallet. Each test makes its own cash account with a unique code, then reads
 * journal legs and balances to check both sides of every posting. Role accounts are shared across
 * the collection, so their balances are compared against a reading taken before the posting.
 * Accounts made fresh in a test are checked against absolute figures.
 */
namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class CashBankTests(HostFixture host)
{
    /// <summary>
    /// Task.WhenAll returns results in the order the accounts were passed, so callers compare the
    /// array positionally.
    /// </summary>
    private Task<decimal[]> BalancesAsync(params Guid[] accounts) => Task.WhenAll(accounts.Select(host.BalanceAsync));

    private async Task<Guid> CashAccountAsync(string code)
    {
        // The cash-and-bank role is requested before the create call, so the new account has that
        // role in place to sit under.
        await host.RoleAsync("CashBankAccount");
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank", new { code, arabicName = "بنك", englishName = "Bank " + code });
        Assert.True(created["isSuccess"]!.GetValue<bool>(), created.ToJsonString());
        return created.Id();
    }

    [Fact]
    public async Task Cash_accounts_are_created_under_the_root_listed_and_funded_from_capital()
    {
        var cash = await CashAccountAsync("CB-1");
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/cash-bank?Code=CB-1");
        // Single throws if the code filter returns more than one row, so each test's account code
        // must stay unique in the shared database.
        Assert.Equal(cash, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        var capital = await host.RoleAsync("CapitalAccount", 3);
        var before = await BalancesAsync(cash, capital);
        // Malformed input (empty id, zero amount) is refused with HTTP 400. The rule break below
        // goes through SendAsync, which asserts a success status, so it comes back as a successful
        // response with the error code in its body.
        var (status, _) = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/cash-bank/fund", new { cashBankAccountId = Guid.Empty, amount = 0m });
        Assert.Equal(400, status);
        var outside = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/fund", new { cashBankAccountId = await host.AccountAsync("CB-OUT"), amount = 5m });
        Assert.Contains("CashBankAccountNotChild", outside.ToJsonString());

        var funded = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/fund", new { cashBankAccountId = cash, amount = 500m, referenceId = "CB-FUND" });
        Assert.True(funded["isSuccess"]!.GetValue<bool>(), funded.ToJsonString());
        // Legs are ordered by Debit == 0, and false sorts before true, so the debit leg comes
        // first: cash debited 500, capital credited 500.
        Assert.Equal([(cash, 500m, 0m), (capital, 0m, 500m)], (await host.JournalsAsync("CB-FUND")).OrderBy(j => j.Debit == 0));
        // Both balances rise by 500 even though capital was credited, while the branch credit in
        // the next test lowers that account's balance.
        Assert.Equal([before[0] + 500, before[1] + 500], await BalancesAsync(cash, capital));
    }

    [Fact]
    public async Task A_branch_account_is_listed_and_its_deposit_moves_to_the_cash_account()
    {
        var cash = await CashAccountAsync("CB-2");
        var branch = await host.AccountAsync("CB-BR", parentId: await host.RoleAsync("BranchAccount"));
        Assert.Contains(branch.ToString(), (await host.SendAsync(HttpMethod.Get, "/api/app/cash-bank/branch-accounts")).ToJsonString());

        // Naming the same account on both legs is rejected in the body with
        // CashBankLegsMustDiffer.
        var refused = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/deposit-from-branch", new { cashBankAccountId = cash, branchAccountId = cash, amount = 300m });
        Assert.Contains("CashBankLegsMustDiffer", refused.ToJsonString());
        var deposit = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/deposit-from-branch",
            new { cashBankAccountId = cash, branchAccountId = branch, amount = 300m, referenceId = "CB-DEP" });
        Assert.True(deposit["isSuccess"]!.GetValue<bool>(), deposit.ToJsonString());
        Assert.Equal(2, (await host.JournalsAsync("CB-DEP")).Count);
        // Both accounts are new, so absolute figures apply: cash is debited 300 and the branch is
        // credited 300.
        Assert.Equal([300m, -300m], await BalancesAsync(cash, branch));
    }

    [Fact]
    public async Task A_card_batch_is_settled_net_of_the_acquirer_fee()
    {
        var cash = await CashAccountAsync("CB-3");
        var receivable = await host.RoleAsync("CardAcquirerReceivable");
        var fee = await host.RoleAsync("AcquirerFeeExpense", 5);
        var before = await BalancesAsync(receivable, fee);

        // A fee equal to the gross (100 of 100) leaves nothing to settle and is refused with 400.
        var (status, body) = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/cash-bank/settle-card-batch", new { cashBankAccountId = cash, grossAmount = 100m, feeAmount = 100m });
        Assert.True(status == 400, body);
        var settled = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/settle-card-batch",
            new { cashBankAccountId = cash, grossAmount = 1000m, feeAmount = 25m, referenceId = "CB-CARD" });
        Assert.True(settled["isSuccess"]!.GetValue<bool>(), settled.ToJsonString());
        Assert.Equal(3, (await host.JournalsAsync("CB-CARD")).Count);
        // Worked figures: a gross of 1000 less a fee of 25 puts 975 into cash, takes the full 1000
        // off the receivable and adds 25 to the fee expense, giving three legs in all.
        Assert.Equal([975m, before[0] - 1000, before[1] + 25], await BalancesAsync(cash, receivable, fee));
    }

    [Fact]
    public async Task A_root_wallet_is_listed_and_cashed_out_net_of_its_fee()
    {
        var cash = await CashAccountAsync("CB-4");
        var wallet = await host.AccountAsync("CB-WAL");
        var fee = await host.RoleAsync("WalletCashOutFee", 5);
        var before = await host.BalanceAsync(fee);
        Assert.Contains(wallet.ToString(), (await host.SendAsync(HttpMethod.Get, "/api/app/cash-bank/wallet-accounts")).ToJsonString());

        // The cash account sits under the cash-and-bank role rather than at the root, so using it
        // as the wallet is refused.
        var notRoot = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/cash-out-wallet", new { cashBankAccountId = cash, walletAccountId = cash, grossAmount = 10m });
        Assert.Contains("WalletAccountNotRootAsset", notRoot.ToJsonString());
        var cashedOut = await host.SendAsync(HttpMethod.Post, "/api/app/cash-bank/cash-out-wallet",
            new { cashBankAccountId = cash, walletAccountId = wallet, grossAmount = 200m, feeAmount = 5m, referenceId = "CB-WAL" });
        Assert.True(cashedOut["isSuccess"]!.GetValue<bool>(), cashedOut.ToJsonString());
        Assert.Equal(3, (await host.JournalsAsync("CB-WAL")).Count);
        // Gross 200 with fee 5: the wallet gives up 200, cash receives 195 and the fee account
        // gains 5.
        Assert.Equal([195m, -200m, before + 5], await BalancesAsync(cash, wallet, fee));
    }
}
