/*
 * Drives the opening-balance and opening-balance-batch endpoints through the shared host. The
 * first test parses a workbook and posts it as opening balances against the equity roles. The
 * second runs a cutover-zero batch that empties patient receivables into the cutover clearing
 * account. The third loads a trial balance and then posts a patient reconciliation that needs a
 * second user's approval. Accounts come from the LedgerHelpers extensions, and journal legs are
 * compared as sorted (account, debit, credit) tuples read by reference.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using RenneVel.GeneralLedger.Posting;

namespace RenneVel.GeneralLedger.Tests;

/// <summary>Opening balances dated 2021 and cut-over batches of the patient accounts, which no other test posts to.</summary>
[Collection(nameof(HostCollection))]
public class OpeningBalanceTests(HostFixture host)
{
    /// <summary>
    /// Base route of the batch endpoints; the tests append ids and action names to it.
    /// </summary>
    private const string Batches = "/api/app/opening-balance-batch";

    [Fact]
    public async Task A_trial_balance_workbook_is_parsed_and_posted_against_equity_and_a_bad_input_is_refused()
    {
        var asset = await host.AccountAsync("OB-ASSET");
        var loan = await host.AccountAsync("OB-LOAN", accountType: 2, nature: 2);
        // The three equity roles are fetched or created with nature 3, and the plug and its split
        // post to these accounts.
        var (obe, capital, retained) = (await host.RoleAsync("OpeningBalanceEquity", 3), await host.RoleAsync("CapitalAccount", 3), await host.RoleAsync("RetainedEarnings", 3));

        // The Debit cell of OB-ASSET holds the formula =200+300, so that line parses as 500.
        var parsed = await host.UploadAsync("/api/app/opening-balance/parse-file",
            PayableTests.Workbook("TB", ["Code", "Debit", "Credit", "Notes"], ["OB-ASSET", "=200+300", "", "Stock"], ["OB-LOAN", "", 100m, ""]));
        var lines = parsed["value"]!.AsArray();
        Assert.Equal(["OB-ASSET", "OB-LOAN"], lines.Select(l => l!["accountCode"]!.GetValue<string>()));

        // An empty line list with a negative capital amount is refused at validation with status
        // 400.
        var refused = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/opening-balance", new { lines = Array.Empty<object>(), capitalAmount = -1m });
        Assert.Equal(400, refused.Status);
        Assert.Contains("At least one balance line is required", refused.Body);

        // A split within one cent of the plug is taken; the cent stays on opening balance equity.
        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/opening-balance",
            new { cutoverDate = "2021-01-01", lines, capitalAmount = 300m, retainedEarningsAmount = 99.99m, referenceId = "T1" });
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        // An asset debit of 500 less a loan credit of 100 leaves a net debit of 400, so opening
        // balance equity is credited 400 to balance it.
        Assert.Equal(400m, posted["value"]!["openingBalanceEquityPlug"]!.GetValue<decimal>());
        (Guid, decimal, decimal)[] legs = [(asset, 500m, 0m), (loan, 0m, 100m), (obe, 0m, 400m), (obe, 399.99m, 0m), (capital, 0m, 300m), (retained, 0m, 99.99m)];
        // The split debits opening balance equity 399.99 and credits capital 300 and retained
        // earnings 99.99; the reference is the supplied T1 behind an OPENING_ prefix.
        Assert.Equal(legs.Order(), (await host.JournalsAsync("OPENING_T1")).Order());
        // The repeat has no referenceId and a different retained amount, yet it is still refused
        // as already posted.
        var again = await host.SendAsync(HttpMethod.Post, "/api/app/opening-balance",
            new { cutoverDate = "2021-01-01", lines, capitalAmount = 300m, retainedEarningsAmount = 100m });
        Assert.Contains("already been posted", again.ToJsonString());
    }

    [Fact]
    public async Task A_cutover_zero_batch_is_made_read_listed_posted_reversed_and_discarded_and_reconciliation_waits_for_a_load()
    {
        var root = await host.RoleAsync("PatientAccount");
        var patient = await host.AccountAsync("OB-PAT-1", parentId: root);
        var cash = await host.AccountAsync("OB-CASH");
        var clearing = await host.RoleAsync("CutoverClearing");
        // The suspense role only needs to exist, for the role-accounts list and the reconciliation
        // attempt below.
        await host.RoleAsync("UnclassifiedReceivableSuspense");
        // The clearing account moved into the patient subtree: its 100 stays out of the patient totals.
        await host.SendAsync(HttpMethod.Put, $"/api/app/account/{clearing}", new { code = "ROLE-CutoverClearing", parentId = root,
            arabicName = "ح ROLE-CutoverClearing", englishName = "Account ROLE-CutoverClearing", defaultType = 1, accountType = 1 });
        // A 250 debit to the patient and a 100 debit to clearing against a 350 credit to cash, so
        // the patient net at the cutoff is 250, not 350.
        await host.SendAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = patient, requestDate = "2021-03-01", debit = (decimal?)250m, credit = (decimal?)null, referenceId = "OB-PAT" },
            new { accountId = clearing, requestDate = "2021-03-01", debit = (decimal?)100m, credit = (decimal?)null, referenceId = "OB-PAT" },
            new { accountId = cash, requestDate = "2021-03-01", debit = (decimal?)null, credit = (decimal?)350m, referenceId = "OB-PAT" }
        });

        var totals = await host.SendAsync(HttpMethod.Get, $"{Batches}/patient-totals?cutoffDate=2021-03-31");
        Assert.Equal((250m, 250m), (totals["value"]!["receivable"]!.GetValue<decimal>(), totals["value"]!["net"]!.GetValue<decimal>()));
        // The role list for reconciliation includes the suspense role but leaves out
        // CutoverClearing.
        var roles = await host.SendAsync(HttpMethod.Get, $"{Batches}/role-accounts");
        Assert.Contains(roles["value"]!.AsArray(), r => r!["identifier"]!.GetValue<string>() == "UnclassifiedReceivableSuspense");
        Assert.DoesNotContain(roles["value"]!.AsArray(), r => r!["identifier"]!.GetValue<string>() == "CutoverClearing");

        // The cutover-zero batch for the cutoff comes back postable, with one line that credits
        // the patient account its 250.
        var created = await host.SendAsync(HttpMethod.Post, $"{Batches}/cutover-zero", new { cutoffDate = "2021-03-31", postingDate = "2021-03-31" });
        Assert.True(created["value"]!["canPost"]!.GetValue<bool>(), created.ToJsonString());
        var id = created["value"]!["batch"]!["id"]!.GetValue<Guid>();
        var line = (await host.SendAsync(HttpMethod.Get, $"{Batches}/{id}"))["value"]!["lines"]!.AsArray().Single()!;
        Assert.Equal((patient, 250m), (line["accountId"]!.GetValue<Guid>(), line["credit"]!.GetValue<decimal>()));
        var list = await host.SendAsync(HttpMethod.Get, $"{Batches}?Kind=2");
        Assert.Contains(list["value"]!["items"]!.AsArray(), b => b!["id"]!.GetValue<Guid>() == id);
        // This batch posts without approval, so the approve call is answered with a refusal
        // message.
        Assert.Contains("does not need approval", (await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/approve")).ToJsonString());

        var posted = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}");
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        // Posting credits the patient 250 and debits clearing, so the patient reads 0 and clearing
        // reads 100 + 250 = 350.
        Assert.Equal((0m, 350m), (await host.BalanceAsync(patient), await host.BalanceAsync(clearing)));
        // No trial-balance batch is posted at this point, so the reconciliation request is turned
        // away.
        var reconciliation = await host.SendAsync(HttpMethod.Post, $"{Batches}/patient-reconciliation", new
        {
            cutoffDate = "2021-03-31", postingDate = "2021-03-31", reconciliationRoleIdentifier = "UnclassifiedReceivableSuspense",
            clientPatientRemainder = 300m, clientPatientAdvance = 0m
        });
        Assert.Contains("A posted trial balance is needed first", reconciliation.ToJsonString());

        // A reversal dated other than the batch's posting date is refused, and the message names
        // the posting date.
        var pinned = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/reverse", new { reversalDate = "2021-04-01", reason = "Redo" });
        Assert.Contains("2021-03-31", pinned.ToJsonString());
        // Reversing on the posting date gives status 3 and restores the patient to 250 and
        // clearing to 100.
        var reversed = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/reverse", new { reversalDate = "2021-03-31", reason = "Redo" });
        Assert.Equal(3, reversed["value"]!["status"]!.GetValue<int>());
        Assert.Equal((250m, 100m), (await host.BalanceAsync(patient), await host.BalanceAsync(clearing)));

        // A fresh draft is discarded, after which reading it by id reports that it was not found.
        var draft = (await host.SendAsync(HttpMethod.Post, $"{Batches}/cutover-zero", new { cutoffDate = "2021-03-31", postingDate = "2021-03-31" }))["value"]!["batch"]!["id"]!.GetValue<Guid>();
        Assert.True((await host.SendAsync(HttpMethod.Post, $"{Batches}/{draft}/discard"))["isSuccess"]!.GetValue<bool>());
        Assert.Contains("The batch was not found", (await host.SendAsync(HttpMethod.Get, $"{Batches}/{draft}")).ToJsonString());
    }

    [Fact]
    public async Task A_trial_balance_is_loaded_and_posted_then_the_patient_reconciliation_is_approved_by_another_user_and_posted()
    {
        var land = await host.AccountAsync("OB-TB-LAND");
        var loan = await host.AccountAsync("OB-TB-LOAN", accountType: 2, nature: 2);
        await host.AccountAsync("OB-TB-PAT", parentId: await host.RoleAsync("PatientAccount"));
        var clearing = await host.RoleAsync("CutoverClearing");
        var suspense = await host.RoleAsync("UnclassifiedReceivableSuspense");
        var rounding = await host.RoleAsync("ContractualAdjustment");
        (string, string)[] dates = [("cutoffDate", "2021-06-30"), ("postingDate", "2021-07-01"), ("roundingRoleIdentifier", "ContractualAdjustment")];

        // The form fields carry the cutoff, the posting date and the rounding role; the unknown
        // code NO-SUCH leaves the batch unpostable, with the issue on its second line.
        var flagged = await host.UploadAsync($"{Batches}/trial-balance", PayableTests.Workbook("TB", ["Code", "Debit", "Credit"], ["OB-TB-LAND", 10m, ""], ["NO-SUCH", "", 10m]), dates);
        Assert.False(flagged["value"]!["canPost"]!.GetValue<bool>());
        Assert.Equal("No account has the code NO-SUCH.", flagged["value"]!["lines"]![1]!["issue"]!.GetValue<string>());
        // The flagged draft is discarded before the real load is uploaded.
        await host.SendAsync(HttpMethod.Post, $"{Batches}/{flagged["value"]!["batch"]!["id"]}/discard");

        // The patient row stays out of the load; the 0.40 by which the file is off goes to rounding.
        var created = await host.UploadAsync($"{Batches}/trial-balance", PayableTests.Workbook("TB", ["Code", "Debit", "Credit"],
            ["OB-TB-LAND", 1000.40m, ""], ["OB-TB-LOAN", "", 1300m], ["OB-TB-PAT", 300m, ""]), dates);
        Assert.True(created["value"]!["canPost"]!.GetValue<bool>(), created.ToJsonString());
        // The file has debits of 1000.40 + 300 against a credit of 1300; the patient row's 300 is
        // kept out of the load and reported as excludedPatientNet.
        Assert.Equal(300m, created["value"]!["batch"]!["excludedPatientNet"]!.GetValue<decimal>());
        var load = await host.SendAsync(HttpMethod.Post, $"{Batches}/{created["value"]!["batch"]!["id"]}");
        Assert.True(load["isSuccess"]!.GetValue<bool>(), load.ToJsonString());
        (Guid, decimal, decimal)[] legs = [(land, 1000.40m, 0m), (loan, 0m, 1300m), (rounding, 0m, 0.40m), (clearing, 300m, 0m)];
        // The legs are land and loan as loaded, the 0.40 surplus credited to the rounding role,
        // and clearing debited the 300 that stands in for the patient row, so debits and credits
        // both come to 1300.40.
        Assert.Equal(legs.Order(), (await host.JournalsAsync(PostingConsts.JournalReferenceOf(load["value"]!["postedReference"]!.GetValue<string>()))).Order());

        // The patient net is read rather than fixed, because journals that the other test in this
        // class posts to patient accounts stay in that net at this cutoff.
        var ledgerNet = (await host.SendAsync(HttpMethod.Get, $"{Batches}/patient-totals?cutoffDate=2021-06-30"))["value"]!["net"]!.GetValue<decimal>();
        var reconciliation = await host.SendAsync(HttpMethod.Post, $"{Batches}/patient-reconciliation", new
        {
            cutoffDate = "2021-06-30", postingDate = "2021-07-01", reconciliationRoleIdentifier = "UnclassifiedReceivableSuspense",
            clientPatientRemainder = 300m, clientPatientAdvance = 0m
        });
        var id = reconciliation["value"]!["batch"]!["id"]!.GetValue<Guid>();
        // The reconciliation batch is created but waits for another user's approval, and its maker
        // is refused.
        Assert.Contains("The batch needs the approval of another user", reconciliation.ToJsonString());
        Assert.Contains("The maker of a batch cannot approve it", (await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/approve")).ToJsonString());
        // A derived host with LocalUser:Id set in its configuration makes the approval under a
        // user id other than the maker's, which is why it succeeds.
        using (var approver = host.Factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
            c.AddInMemoryCollection(new Dictionary<string, string?> { ["LocalUser:Id"] = "3a0f0000-0000-0000-0000-000000000002" }))))
        {
            using var response = await approver.CreateClient().PostAsync($"{Batches}/{id}/approve", null);
            Assert.Contains("\"isSuccess\":true", await response.Content.ReadAsStringAsync());
        }

        // Once approved, the batch posts: suspense is debited and clearing credited by the client
        // remainder of 300 less the ledger net.
        var posted = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}");
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        legs = [(suspense, 300m - ledgerNet, 0m), (clearing, 0m, 300m - ledgerNet)];
        Assert.Equal(legs.Order(), (await host.JournalsAsync(PostingConsts.JournalReferenceOf(posted["value"]!["postedReference"]!.GetValue<string>()))).Order());

        // Both are reversed, so the other tests find no posted trial balance.
        foreach (var batch in new[] { id, created["value"]!["batch"]!["id"]!.GetValue<Guid>() })
            Assert.Equal(3, (await host.SendAsync(HttpMethod.Post, $"{Batches}/{batch}/reverse", new { reversalDate = "2021-07-01", reason = "Redo" }))["value"]!["status"]!.GetValue<int>());
    }
}
