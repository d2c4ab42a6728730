/*
 * Checks the accounting reports by posting journals in 2031 and reading each report's JSON and
 * Excel export. The reports covered are trial balance, balance sheet, account tree, profit and
 * loss, revenue collections, insurance aging and bank reconciliation. PostAsync writes balanced
 * two-line journals, ExportAsync turns a workbook's first sheet into pipe-joined rows, and Line
 * picks one account's entry out of a report array. Shared role accounts may carry postings from
 * other tests, so those checks compare relative amounts or look for single rows.
 */
using System.Text.Json.Nodes;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.Tests;

/// <summary>Reports over journals posted in 2031, a year no other test posts in.</summary>
[Collection(nameof(HostCollection))]
public class ReportingTests(HostFixture host)
{
    private const string Api = "/api/app/accounting-report";

    /// <summary>
    /// Posts one balanced journal that debits one account and credits the other by the same amount,
    /// and fails the test unless the response reports success.
    /// </summary>
    private async Task PostAsync(string date, Guid debit, Guid credit, decimal amount, string? notes = null)
    {
        var posted = await host.SendAsync(HttpMethod.Post, "/api/app/journal", new[]
        {
            new { accountId = debit, requestDate = date, debit = (decimal?)amount, credit = (decimal?)null, notes },
            new { accountId = credit, requestDate = date, debit = (decimal?)null, credit = (decimal?)amount, notes }
        });
        Assert.True(posted["isSuccess"]!.GetValue<bool>(), posted.ToJsonString());
    }

    /// <summary>The workbook's cells as text, row by row; the export leaves no copy of it in the temp folder.</summary>
    private async Task<List<string>> ExportAsync(string url, object? input = null)
    {
        // Lists the temp-folder workbooks before the call, so any file that appears during the
        // export can be compared with the returned bytes.
        var before = Directory.GetFiles(Path.GetTempPath(), "*.xlsx");
        using var response = await host.Client.PostAsync(url, System.Net.Http.Json.JsonContent.Create(input ?? new { }));
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        var bytes = await response.Content.ReadAsByteArrayAsync();
        Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "*.xlsx").Except(before), f => File.ReadAllBytes(f).SequenceEqual(bytes));
        using var book = new XSSFWorkbook(new MemoryStream(bytes));
        var sheet = book.GetSheetAt(0);
        // A missing row becomes an empty string rather than being skipped, so row positions match
        // the sheet.
        return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => string.Join("|", sheet.GetRow(i)?.Cells.Select(c => c.ToString()) ?? [])).ToList();
    }

    /// <summary>
    /// Single throws when the account is absent or listed twice, so a report that drops or
    /// duplicates an account fails here.
    /// </summary>
    private static JsonNode Line(JsonNode lines, Guid account) => lines.AsArray().Single(l => l!["accountId"]!.GetValue<Guid>() == account)!;

    [Fact]
    public async Task Trial_balance_balance_sheet_and_account_tree_show_the_posted_journals_and_export_them()
    {
        var cash = await JournalTests.PostableAccountAsync(host, "RPT-1");
        var loan = await JournalTests.PostableAccountAsync(host, "RPT-2");
        await PostAsync("2031-01-05", cash, loan, 400m);
        await PostAsync("2031-01-20", cash, loan, 100m);

        // For a period from 01-10 to 01-31, the 400 posted on 01-05 is opening, the 100 posted on
        // 01-20 is movement, and closing is 500. The loan mirrors this on the credit side.
        var tb = (await host.SendAsync(HttpMethod.Get, $"{Api}/trial-balance?DateFrom=2031-01-10&DateTo=2031-01-31"))["value"]!;
        var line = Line(tb["lines"]!, cash);
        Assert.Equal((400m, 100m, 500m), (line["openingDebit"]!.GetValue<decimal>(), line["movementDebit"]!.GetValue<decimal>(), line["closingDebit"]!.GetValue<decimal>()));
        Assert.Equal(500m, Line(tb["lines"]!, loan)["closingCredit"]!.GetValue<decimal>());
        // Export columns after the code and name run opening, movement and closing, each as debit
        // then credit: 400|0, 100|0, 500|0.
        Assert.Contains(await ExportAsync($"{Api}/export-trial-balance", new { dateFrom = "2031-01-10", dateTo = "2031-01-31" }), r => r.StartsWith("RPT-1|") && r.EndsWith("|400|0|100|0|500|0"));
        // A level outside 1 to 6 is refused.
        var badLevel = await host.SendAsync(HttpMethod.Get, $"{Api}/trial-balance?Level=9");
        Assert.Contains("between 1 and 6", badLevel.ToJsonString());

        var sheet = (await host.SendAsync(HttpMethod.Get, $"{Api}/balance-sheet?AsOf=2031-01-31"))["value"]!;
        Assert.Equal(500m, Line(sheet["assets"]!, cash)["amount"]!.GetValue<decimal>());
        // Both test accounts appear under assets, and the loan's credit balance shows as a
        // negative amount.
        Assert.Equal(-500m, Line(sheet["assets"]!, loan)["amount"]!.GetValue<decimal>());
        Assert.Contains(await ExportAsync($"{Api}/export-balance-sheet", new { asOf = "2031-01-31" }), r => r == "Account RPT-1|500");

        var tree = (await host.SendAsync(HttpMethod.Get, $"{Api}/account-tree"))["value"]!;
        Assert.Equal(500m, Line(tree["roots"]!, cash)["balance"]!.GetValue<decimal>());
        Assert.Contains(await ExportAsync($"{Api}/export-account-tree"), r => r.StartsWith("0|RPT-1|Account RPT-1|") && r.EndsWith("|500"));

        // A journal timed later on the as-of day counts in that day's balance sheet.
        await PostAsync("2031-01-31T15:00:00", cash, loan, 5m);
        // The 5 posted at 15:00 on the as-of day raises cash from 500 to 505.
        sheet = (await host.SendAsync(HttpMethod.Get, $"{Api}/balance-sheet?AsOf=2031-01-31"))["value"]!;
        Assert.Equal(505m, Line(sheet["assets"]!, cash)["amount"]!.GetValue<decimal>());
    }

    [Fact]
    public async Task Profit_and_loss_and_revenue_collections_net_revenue_less_discounts_and_expenses_and_refuse_a_reversed_period()
    {
        var cash = await JournalTests.PostableAccountAsync(host, "RPT-3");
        var revenue = await host.RoleAsync("RevenueAccount", 4);
        var discount = await host.RoleAsync("DiscountAccount", 4);
        var expense = await host.RoleAsync("ExpenseAccount", 5);
        // Revenue is credited 500 and later 60, for a gross of 560. It is debited 60, which
        // appears as refunds. The discount account is debited 50, and the expense account is
        // debited 200.
        await PostAsync("2031-02-03", cash, revenue, 500m);
        await PostAsync("2031-02-04", revenue, cash, 60m);
        await PostAsync("2031-02-04", cash, revenue, 60m, "Refund of visit");
        await PostAsync("2031-02-05", discount, cash, 50m);
        await PostAsync("2031-02-06", expense, cash, 200m);
        const string period = "DateFrom=2031-02-01&DateTo=2031-02-28";
        var february = new { dateFrom = "2031-02-01", dateTo = "2031-02-28" };

        var pl = (await host.SendAsync(HttpMethod.Get, $"{Api}/profit-and-loss?{period}"))["value"]!;
        // Net revenue is 560 − 60 − 50 = 450, and net profit is 450 − 200 = 250.
        Assert.Equal((560m, 60m, 50m, 450m), (pl["grossRevenue"]!.GetValue<decimal>(), pl["refunds"]!.GetValue<decimal>(), pl["discount"]!.GetValue<decimal>(), pl["netRevenue"]!.GetValue<decimal>()));
        Assert.Equal((200m, 250m), (pl["operatingExpenses"]!.GetValue<decimal>(), pl["netProfit"]!.GetValue<decimal>()));
        Assert.Contains(await ExportAsync($"{Api}/export-profit-and-loss", february), r => r == "Net profit|250");
        // A start date after the end date is refused with status 400 and a validation message.
        var refused = await host.SendRefusedAsync(HttpMethod.Get, $"{Api}/profit-and-loss?DateFrom=2031-03-01&DateTo=2031-02-01", new { });
        Assert.Equal(400, refused.Status);
        Assert.Contains("The start date must not be after the end date.", refused.Body);

        // The collections list has six lines in all. Skipping four and taking one returns the
        // fifth, NetRevenue, at 450.
        var lines = (await host.SendAsync(HttpMethod.Get, $"{Api}/revenue-collections?{period}&SkipCount=4&MaxResultCount=1"))["value"]!;
        Assert.Equal(6, lines["totalCount"]!.GetValue<int>());
        Assert.Equal(("NetRevenue", 450m), (lines["items"]![0]!["key"]!.GetValue<string>(), lines["items"]![0]!["amount"]!.GetValue<decimal>()));
        var report = (await host.SendAsync(HttpMethod.Get, $"{Api}/revenue-collections-report?{period}"))["value"]!;
        Assert.Equal(560m, report["summary"]!["grossRevenue"]!.GetValue<decimal>());
        Assert.Contains(await ExportAsync($"{Api}/export-revenue-collections", february), r => r == "Discount|50");
        Assert.Equal(400, (await host.SendRefusedAsync(HttpMethod.Get, $"{Api}/revenue-collections?DateFrom=2031-03-01&DateTo=2031-02-01", new { })).Status);
    }

    [Fact]
    public async Task Insurance_receivables_age_open_charges_first_in_first_out()
    {
        var root = await host.RoleAsync("InsurerReceivable");
        var payer = await host.AccountAsync("RPT-INS", parentId: root);
        var cash = await JournalTests.PostableAccountAsync(host, "RPT-4");
        // The payer is charged 300 on 05-01 and 80 on 06-15, and pays 100 on 06-20.
        await PostAsync("2031-05-01", payer, cash, 300m);
        await PostAsync("2031-06-15", payer, cash, 80m);
        await PostAsync("2031-06-20", cash, payer, 100m);

        var aging = (await host.SendAsync(HttpMethod.Get, $"{Api}/insurance-ar-aging?AsOf=2031-07-10"))["value"]!;
        var line = Line(aging["lines"]!, payer);
        // Paid first-in-first-out, the 100 reduces the oldest 300 charge to 200. That charge is 70
        // days old at 07-10, so it falls in 61–90 days, while the 80 charge is 25 days old and
        // current. The total is 280.
        Assert.Equal((80m, 200m, 280m), (line["current"]!.GetValue<decimal>(), line["days61To90"]!.GetValue<decimal>(), line["total"]!.GetValue<decimal>()));
    }

    [Fact]
    public async Task Bank_reconciliation_carries_the_opening_balance_through_the_period_and_refuses_another_account()
    {
        var bank = await host.RoleAsync("CashBankAccount");
        var other = await JournalTests.PostableAccountAsync(host, "RPT-5");
        await PostAsync("2031-08-02", bank, other, 1000m);
        await PostAsync("2031-09-03", bank, other, 200m);
        await PostAsync("2031-09-04", other, bank, 50m);

        // The bank role account may hold other tests' postings, so the running balances are
        // checked against whatever opening balance the report gives.
        var rec = (await host.SendAsync(HttpMethod.Get, $"{Api}/bank-reconciliation?CashBankAccountId={bank}&FromDate=2031-09-01&ToDate=2031-09-30"))["value"]!;
        var opening = rec["openingBalance"]!.GetValue<decimal>();
        // September lines run opening + 200, then −50, giving opening + 150. The August 1000 is
        // inside the opening balance.
        Assert.Equal([opening + 200m, opening + 150m], rec["lines"]!.AsArray().Select(l => l!["runningBalance"]!.GetValue<decimal>()));
        Assert.Equal(opening + 150m, rec["closingBalance"]!.GetValue<decimal>());
        // Reconciling an account that is not the cash/bank role is refused.
        var refused = await host.SendAsync(HttpMethod.Get, $"{Api}/bank-reconciliation?CashBankAccountId={other}&FromDate=2031-09-01&ToDate=2031-09-30");
        Assert.Contains("not a Cash/Bank account", refused.ToJsonString());
    }
}
