/*
 * Exercises the journal, manual-journal, posting and ledger endpoints over HTTP through the shared
 * host fixture, covering both accepted requests and refusals. Each test first makes its own
 * postable accounts with PostableAccountAsync, so the amounts it checks come from its own
 * postings, and reads them back through the account-balance endpoint with Balance. Balances are
 * debit minus credit, so a credited account reads negative. Some refusals are read through
 * SendRefusedAsync for their status and body; others show up in the JSON that SendAsync returns.
 */
using System.Text.Json.Nodes;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class JournalTests(HostFixture host)
{
    /// <summary>A postable leaf account (debit nature) for journals to post to.</summary>
    public static async Task<Guid> PostableAccountAsync(HostFixture host, string code)
    {
        // Posts to the hierarchy-node endpoint with isPostable true, fails the test with the whole
        // response when isSuccess is false, and returns value.id.
        var node = await host.SendAsync(HttpMethod.Post, "/api/app/account-hierarchy/node",
            new { code, englishName = "Account " + code, arabicName = "ح " + code, defaultType = 1, accountType = 1, isPostable = true });
        Assert.True(node["isSuccess"]!.GetValue<bool>(), node.ToJsonString());
        return node["value"]!["id"]!.GetValue<Guid>();
    }

    /// <summary>
    /// Reads the decimal under value in an account-balance response; callers pass the whole
    /// response node.
    /// </summary>
    private static decimal Balance(JsonNode account) => account["value"]!.GetValue<decimal>();

    [Fact]
    public async Task Journals_are_created_read_and_listed_and_the_created_event_moves_the_balances()
    {
        var cash = await PostableAccountAsync(host, "J-1");
        var bank = await PostableAccountAsync(host, "J-2");
        // Two lines under one reference that balance: a 120 debit to cash against a 120 credit to
        // bank.
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = cash, requestDate = "2025-03-01", debit = (decimal?)120m, credit = (decimal?)null, referenceId = "J-REF" },
            new { accountId = bank, requestDate = "2025-03-01", debit = (decimal?)null, credit = (decimal?)120m, referenceId = "J-REF" }
        });
        // The response lists the created lines, and the first is the cash line, whose id is
        // fetched back below.
        var id = created["value"]![0]!["id"]!.GetValue<Guid>();

        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/journal/{id}");
        Assert.Equal(120m, fetched["value"]!["debit"]!.GetValue<decimal>());
        // Filtering by the bank account and the exact reference leaves one of the two lines.
        var list = await host.SendAsync(HttpMethod.Get, $"/api/app/journal?AccountId={bank}&ReferenceIdEquals=J-REF");
        Assert.Equal(1, list["value"]!["totalCount"]!.GetValue<int>());
        // The created event has moved the balances: cash reads +120 and bank reads -120.
        Assert.Equal(120m, Balance(await host.SendAsync(HttpMethod.Get, $"/api/app/account/{cash}/account-balance")));
        Assert.Equal(-120m, Balance(await host.SendAsync(HttpMethod.Get, $"/api/app/account/{bank}/account-balance")));

        // Both lines are debits (10 and 5) with no credit, so the journal is refused as not
        // balanced.
        var unbalanced = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = cash, requestDate = "2025-03-01", debit = 10m }, new { accountId = bank, requestDate = "2025-03-01", debit = 5m }
        });
        Assert.Contains("not balanced", unbalanced.Body);
        // This one balances, but it is dated before the first open day, so the period lock refuses
        // it.
        var locked = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = cash, requestDate = "2019-12-31", debit = (decimal?)5m, credit = (decimal?)null },
            new { accountId = bank, requestDate = "2019-12-31", debit = (decimal?)null, credit = (decimal?)5m }
        });
        Assert.Contains("before 2020-01-01 is locked", locked.Body);
    }

    [Fact]
    public async Task Manual_journals_post_to_postable_accounts_and_an_unbalanced_one_is_refused_by_the_validator()
    {
        var expense = await PostableAccountAsync(host, "M-1");
        var cash = await PostableAccountAsync(host, "M-2");
        // Each manual line carries the head-office branch; the 300 debit lands on expense, which
        // then reads +300.
        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/manual-journal", new
        {
            requestDate = "2025-04-01", notes = "Rent",
            lines = new[]
            {
                new { accountId = expense, debit = (decimal?)300m, credit = (decimal?)null, branchId = HostFixture.HeadOfficeBranchId },
                new { accountId = cash, debit = (decimal?)null, credit = (decimal?)300m, branchId = HostFixture.HeadOfficeBranchId }
            }
        });
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        Assert.Equal(300m, Balance(await host.SendAsync(HttpMethod.Get, $"/api/app/account/{expense}/account-balance")));

        var postable = await host.SendAsync(HttpMethod.Get, "/api/app/manual-journal/postable-accounts");
        Assert.Contains(postable["value"]!.AsArray(), a => a!["id"]!.GetValue<Guid>() == expense);
        // Search is a POST with filter and maxResults in the query, and the M-2 filter matches
        // only the cash account.
        var found = await host.SendAsync(HttpMethod.Post, "/api/app/manual-journal/search-postable-accounts?filter=M-2&maxResults=5");
        Assert.Equal(cash, found["value"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        // Debits of 300 against credits of 200 fail validation with status 400 and the balance
        // message.
        var refused = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/manual-journal", new
        {
            requestDate = "2025-04-01",
            lines = new[] { new { accountId = expense, debit = (decimal?)300m, credit = (decimal?)null }, new { accountId = cash, debit = (decimal?)null, credit = (decimal?)200m } }
        });
        Assert.Equal(400, refused.Status);
        Assert.Contains("The total debit must equal the total credit.", refused.Body);

        // Balanced at 5 and 5, but the lines carry no branchId, which the validator refuses.
        var branchless = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/manual-journal", new
        {
            requestDate = "2025-04-01",
            lines = new[] { new { accountId = expense, debit = (decimal?)5m, credit = (decimal?)null }, new { accountId = cash, debit = (decimal?)null, credit = (decimal?)5m } }
        });
        Assert.Contains("The journal line needs a branch.", branchless.Body);
    }

    [Fact]
    public async Task Postings_are_posted_once_read_by_reference_reversed_once_and_refused_in_a_locked_period()
    {
        var receivable = await PostableAccountAsync(host, "P-1");
        var revenue = await PostableAccountAsync(host, "P-2");
        // Builds the same two-line posting of 80 under rule key invoice for a given reference and
        // date, so the repeat and locked cases differ only in those two values.
        object Request(string reference, string date) => new
        {
            referenceId = reference, ruleKey = "invoice", date, branchId = HostFixture.HeadOfficeBranchId,
            lines = new[] { new { accountId = receivable, debit = 80m, credit = 0m }, new { accountId = revenue, debit = 0m, credit = 80m } }
        };
        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/posting", Request("INV-1", "2025-05-01"));
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        // A second post under INV-1 is refused as already posted, so a reference posts only once.
        var again = await host.SendAsync(HttpMethod.Post, "/api/app/posting", Request("INV-1", "2025-05-01"));
        Assert.Contains("already posted", again.ToJsonString());

        // The lookup by reference returns both legs of the posting.
        var byReference = await host.SendAsync(HttpMethod.Get, "/api/app/posting/by-reference/INV-1");
        Assert.Equal(2, byReference["value"]!.AsArray().Count);
        Assert.Equal(80m, Balance(await host.SendAsync(HttpMethod.Get, $"/api/app/account/{receivable}/account-balance")));

        var reverse = new { referenceId = "INV-1", date = "2025-05-02", reason = "Cancelled" };
        // Reversing INV-1 takes the receivable from 80 back to 0, and a second reversal of the
        // same reference is refused.
        var reversed = await host.SendAsync(HttpMethod.Post, "/api/app/posting/reverse", reverse);
        Assert.True(reversed["isSuccess"]!.GetValue<bool>(), reversed.ToJsonString());
        Assert.Equal(0m, Balance(await host.SendAsync(HttpMethod.Get, $"/api/app/account/{receivable}/account-balance")));
        Assert.Contains("already reversed", (await host.SendAsync(HttpMethod.Post, "/api/app/posting/reverse", reverse)).ToJsonString());

        // INV-2 is a new reference, so only its date before the first open day stops it.
        var locked = await host.SendAsync(HttpMethod.Post, "/api/app/posting", Request("INV-2", "2019-06-01"));
        Assert.Contains("The period is locked: the first open day is 2020-01-01.", locked.ToJsonString());
    }

    [Fact]
    public async Task Ledgers_are_created_read_and_listed_and_ledger_transactions_are_filtered()
    {
        var account = await PostableAccountAsync(host, "L-1");
        var other = await PostableAccountAsync(host, "L-2");
        var journals = await host.SendAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = account, requestDate = "2025-06-01", debit = (decimal?)40m, credit = (decimal?)null, referenceId = "LT-1" },
            new { accountId = other, requestDate = "2025-06-01", debit = (decimal?)null, credit = (decimal?)40m, referenceId = "LT-1" }
        });
        var journalId = journals["value"]![0]!["id"]!.GetValue<Guid>();

        // The ledger row takes its balances and journal id from the request, and the read below
        // checks that they are stored as sent.
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/ledger", new
        {
            code = "LG-1", accountId = account, accountCode = "L-1", englishName = "Account L-1", defaultType = 1, accountType = 1,
            balance = 40m, journalId, requestDate = "2025-06-01", debit = 40m, debitBalance = 40m
        });
        var id = created["value"]!["id"]!.GetValue<Guid>();
        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/ledger/{id}");
        Assert.Equal((40m, journalId), (fetched["value"]!["debitBalance"]!.GetValue<decimal>(), fetched["value"]!["journalId"]!.GetValue<Guid>()));
        var ledgers = await host.SendAsync(HttpMethod.Get, $"/api/app/ledger?AccountId={account}");
        Assert.Equal(id, ledgers["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        // Filtering the ledger transactions by reference LT-1 and the credited account leaves the
        // single L-2 row with its 40 credit.
        var transactions = await host.SendAsync(HttpMethod.Get, $"/api/app/ledger-transaction?ReferenceId=LT-1&AccountId={other}");
        var row = transactions["value"]!["items"]!.AsArray().Single()!;
        Assert.Equal(("L-2", 40m), (row["accountCode"]!.GetValue<string>(), row["credit"]!.GetValue<decimal>()));
    }
}
