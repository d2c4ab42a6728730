using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace RenneVel.GeneralLedger.Tests;

/// <summary>Opening balances dated 2021 and cut-over batches of the patient accounts, which no other test posts to.</summary>
[Collection(nameof(HostCollection))]
public class OpeningBalanceTests(HostFixture host)
{
    private const string Batches = "/api/app/opening-balance-batch";

    [Fact]
    public async Task A_trial_balance_workbook_is_parsed_and_posted_against_equity_and_a_bad_input_is_refused()
    {
        var asset = await host.AccountAsync("OB-ASSET");
        var loan = await host.AccountAsync("OB-LOAN", accountType: 2, nature: 2);
        var (obe, capital, retained) = (await host.RoleAsync("OpeningBalanceEquity", 3), await host.RoleAsync("CapitalAccount", 3), await host.RoleAsync("RetainedEarnings", 3));

        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(PayableTests.Workbook("TB", ["Code", "Debit", "Credit", "Notes"], ["OB-ASSET", 500m, "", "Stock"], ["OB-LOAN", "", 100m, ""]));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(file, "file", "tb.xlsx");
        using var response = await host.Client.PostAsync("/api/app/opening-balance/parse-file", form);
        var parsed = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        var lines = parsed["value"]!.AsArray();
        Assert.Equal(["OB-ASSET", "OB-LOAN"], lines.Select(l => l!["accountCode"]!.GetValue<string>()));

        var refused = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/opening-balance", new { lines = Array.Empty<object>(), capitalAmount = -1m });
        Assert.Equal(400, refused.Status);
        Assert.Contains("At least one balance line is required", refused.Body);

        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/opening-balance",
            new { cutoverDate = "2021-01-01", lines, capitalAmount = 300m, retainedEarningsAmount = 100m, referenceId = "T1" });
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        Assert.Equal(400m, posted["value"]!["openingBalanceEquityPlug"]!.GetValue<decimal>());
        (Guid, decimal, decimal)[] legs = [(asset, 500m, 0m), (loan, 0m, 100m), (obe, 0m, 400m), (obe, 400m, 0m), (capital, 0m, 300m), (retained, 0m, 100m)];
        Assert.Equal(legs.Order(), (await host.JournalsAsync("OPENING_T1")).Order());
        var again = await host.SendAsync(HttpMethod.Post, "/api/app/opening-balance",
            new { cutoverDate = "2021-01-01", lines, capitalAmount = 300m, retainedEarningsAmount = 100m });
        Assert.Contains("already been posted", again.ToJsonString());
    }

    [Fact]
    public async Task A_cutover_zero_batch_is_made_read_listed_posted_reversed_and_discarded_and_reconciliation_waits_for_a_load()
    {
        var patient = await host.AccountAsync("OB-PAT-1", parentId: await host.RoleAsync("PatientAccount"));
        var cash = await host.AccountAsync("OB-CASH");
        var clearing = await host.RoleAsync("CutoverClearing");
        await host.RoleAsync("UnclassifiedReceivableSuspense");
        await host.SendAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = patient, requestDate = "2021-03-01", debit = (decimal?)250m, credit = (decimal?)null, referenceId = "OB-PAT" },
            new { accountId = cash, requestDate = "2021-03-01", debit = (decimal?)null, credit = (decimal?)250m, referenceId = "OB-PAT" }
        });

        var totals = await host.SendAsync(HttpMethod.Get, $"{Batches}/patient-totals?cutoffDate=2021-03-31");
        Assert.Equal((250m, 250m), (totals["value"]!["receivable"]!.GetValue<decimal>(), totals["value"]!["net"]!.GetValue<decimal>()));
        var roles = await host.SendAsync(HttpMethod.Get, $"{Batches}/role-accounts");
        Assert.Contains(roles["value"]!.AsArray(), r => r!["identifier"]!.GetValue<string>() == "UnclassifiedReceivableSuspense");
        Assert.DoesNotContain(roles["value"]!.AsArray(), r => r!["identifier"]!.GetValue<string>() == "CutoverClearing");

        var created = await host.SendAsync(HttpMethod.Post, $"{Batches}/cutover-zero", new { cutoffDate = "2021-03-31", postingDate = "2021-03-31" });
        Assert.True(created["value"]!["canPost"]!.GetValue<bool>(), created.ToJsonString());
        var id = created["value"]!["batch"]!["id"]!.GetValue<Guid>();
        var line = (await host.SendAsync(HttpMethod.Get, $"{Batches}/{id}"))["value"]!["lines"]!.AsArray().Single()!;
        Assert.Equal((patient, 250m), (line["accountId"]!.GetValue<Guid>(), line["credit"]!.GetValue<decimal>()));
        var list = await host.SendAsync(HttpMethod.Get, $"{Batches}?Kind=2");
        Assert.Contains(list["value"]!["items"]!.AsArray(), b => b!["id"]!.GetValue<Guid>() == id);
        Assert.Contains("does not need approval", (await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/approve")).ToJsonString());

        var posted = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}");
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
        Assert.Equal((0m, 250m), (await host.BalanceAsync(patient), await host.BalanceAsync(clearing)));
        var reconciliation = await host.SendAsync(HttpMethod.Post, $"{Batches}/patient-reconciliation", new
        {
            cutoffDate = "2021-03-31", postingDate = "2021-03-31", reconciliationRoleIdentifier = "UnclassifiedReceivableSuspense",
            clientPatientRemainder = 300m, clientPatientAdvance = 0m
        });
        Assert.Contains("A posted trial balance is needed first", reconciliation.ToJsonString());

        var pinned = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/reverse", new { reversalDate = "2021-04-01", reason = "Redo" });
        Assert.Contains("2021-03-31", pinned.ToJsonString());
        var reversed = await host.SendAsync(HttpMethod.Post, $"{Batches}/{id}/reverse", new { reversalDate = "2021-03-31", reason = "Redo" });
        Assert.Equal(3, reversed["value"]!["status"]!.GetValue<int>());
        Assert.Equal((250m, 0m), (await host.BalanceAsync(patient), await host.BalanceAsync(clearing)));

        var draft = (await host.SendAsync(HttpMethod.Post, $"{Batches}/cutover-zero", new { cutoffDate = "2021-03-31", postingDate = "2021-03-31" }))["value"]!["batch"]!["id"]!.GetValue<Guid>();
        Assert.True((await host.SendAsync(HttpMethod.Post, $"{Batches}/{draft}/discard"))["isSuccess"]!.GetValue<bool>());
        Assert.Contains("The batch was not found", (await host.SendAsync(HttpMethod.Get, $"{Batches}/{draft}")).ToJsonString());
    }
}
