/*
 * Exercises fixed-asset categories, assets, depreciation runs and the asset workbook import. Each
 * test builds its own category and bank account through SetUpAsync, which first requests the roles
 * that acquisition, depreciation and disposal post to. Assets made by AssetAsync cost 1200 over 12
 * months with no salvage, which matches the 100 per month seen in the depreciation journals. The
 * tests check journals under references such as FA-ACQ-, FA-DEP- and FA-DISP-, along with the
 * figures the API reports back. Permission checks run on a second host derived from the shared
 * factory, with a refused permission in its configuration.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class FixedAssetTests(HostFixture host)
{
    /// <summary>
    /// Same GUID as HostFixture.HeadOfficeBranchId, which the fixture configures as the head-office
    /// branch; the import rows use it as a branch the host knows.
    /// </summary>
    private const string LocalUserBranch = "3a0f0000-0000-0000-0000-0000000000b1";

    /// <summary>The roles the postings need, a bank account under the cash and bank role and a category.</summary>
    private async Task<(Guid Category, Guid Bank)> SetUpAsync(string code)
    {
        // These roles are requested up front, before any posting that needs them.
        foreach (var role in new[] { "FixedAssets", "AccumulatedDepreciation", "AssetDisposalGainLoss" })
            await host.RoleAsync(role);
        await host.RoleAsync("ExpenseAccount", accountType: 5);
        var bank = await host.AccountAsync("BANK-" + code, parentId: await host.RoleAsync("CashBankAccount"));
        // The category's default life of 12 months is read back by the first test.
        var category = await host.SendAsync(HttpMethod.Post, "/api/app/fixed-asset-category", new { name = "Vehicles " + code, defaultUsefulLifeMonths = 12 });
        Assert.True(category["isSuccess"]!.GetValue<bool>(), category.ToJsonString());
        return (category.Id(), bank);
    }

    /// <summary>
    /// Fixed figures: cost 1200, no salvage, a 12-month life, and funding source 1 paid from the
    /// given bank account.
    /// </summary>
    private async Task<Guid> AssetAsync(Guid category, Guid bank, string code, string acquired)
    {
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/fixed-asset", new
        {
            code, name = "Asset " + code, categoryId = category, cost = 1200m, salvageValue = 0m, acquisitionDate = acquired,
            usefulLifeMonths = 12, fundingSource = 1, cashBankAccountId = bank
        });
        Assert.True(created["isSuccess"]!.GetValue<bool>(), created.ToJsonString());
        return created.Id();
    }

    private Task<JsonNode> UploadAsync(string action, byte[] workbook) =>
        host.UploadAsync("/api/app/fixed-asset-import/" + action, workbook);

    private Task<XSSFWorkbook> DownloadAsync(string action) =>
        host.DownloadAsync("/api/app/fixed-asset-import/" + action);

    [Fact]
    public async Task Categories_are_created_read_listed_updated_and_deleted()
    {
        var (id, _) = await SetUpAsync("C1");
        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset-category/{id}");
        Assert.Equal(12, fetched["value"]!["defaultUsefulLifeMonths"]!.GetValue<int>());

        var updated = await host.SendAsync(HttpMethod.Put, $"/api/app/fixed-asset-category/{id}", new { name = "Machines C1", defaultUsefulLifeMonths = 60 });
        Assert.Equal(60, updated["value"]!["defaultUsefulLifeMonths"]!.GetValue<int>());
        // The leading encoded space and the lowercase text still find "Machines C1", so the name
        // filter trims and ignores case.
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/fixed-asset-category?Name=%20machines%20c1");
        Assert.Equal(id, list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>());

        // A blank name with zero months is refused as invalid input.
        var refused = await host.SendRefusedAsync(HttpMethod.Post, "/api/app/fixed-asset-category", new { name = " ", defaultUsefulLifeMonths = 0 });
        Assert.Equal(400, refused.Status);
        await host.SendAsync(HttpMethod.Delete, $"/api/app/fixed-asset-category/{id}");
        Assert.Contains("was not found", (await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset-category/{id}")).ToJsonString());
    }

    [Fact]
    public async Task Assets_are_bought_read_listed_updated_and_disposed_with_their_journals()
    {
        var (category, bank) = await SetUpAsync("A1");
        var fixedAssets = await host.RoleAsync("FixedAssets");
        var id = await AssetAsync(category, bank, "FA-A1", "2025-05-10");
        // Acquisition paid from the bank: fixed assets are debited 1200 and the bank is credited
        // 1200.
        Assert.Equal([(fixedAssets, 1200m, 0m), (bank, 0m, 1200m)], (await host.JournalsAsync($"FA-ACQ-{id:N}")).OrderBy(j => j.Debit == 0));

        var updated = await host.SendAsync(HttpMethod.Put, $"/api/app/fixed-asset/{id}", new { name = "Van", categoryId = category, annualRatePercent = 20m });
        Assert.True(updated["isSuccess"]!.GetValue<bool>(), updated.ToJsonString());
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/fixed-asset?SearchTerm=FA-A1");
        Assert.Equal(("Van", "Vehicles A1"), (list["value"]!["items"]![0]!["name"]!.GetValue<string>(), list["value"]!["items"]![0]!["categoryName"]!.GetValue<string>()));
        // A category still used by an asset cannot be deleted; the refusal comes back in the body.
        Assert.Contains("used by fixed assets", (await host.SendAsync(HttpMethod.Delete, $"/api/app/fixed-asset-category/{category}")).ToJsonString());

        // Proceeds of 300 with no account to receive them are refused with 400.
        var noAccount = await host.SendRefusedAsync(HttpMethod.Post, $"/api/app/fixed-asset/{id}/dispose", new { disposalDate = "2025-06-01", proceedsAmount = 300m });
        Assert.Equal(400, noAccount.Status);
        var disposed = await host.SendAsync(HttpMethod.Post, $"/api/app/fixed-asset/{id}/dispose",
            new { disposalDate = "2025-06-01", proceedsAmount = 300m, proceedsCashBankAccountId = bank });
        Assert.True(disposed["isSuccess"]!.GetValue<bool>(), disposed.ToJsonString());
        var legs = await host.JournalsAsync($"FA-DISP-{id:N}");
        // Disposal credits the full 1200 cost to fixed assets and debits the 300 proceeds to the
        // bank; total debits still equal 1200, so the other 900 of debits fall on accounts other
        // than the bank.
        Assert.Equal((1200m, 1200m, 300m), (legs.Sum(j => j.Debit), legs.Single(j => j.Account == fixedAssets).Credit, legs.Single(j => j.Account == bank).Debit));

        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset/{id}");
        // Status 3 is what the disposed asset reports, and a second disposal is then refused in
        // the body.
        Assert.Equal(3, fetched["value"]!["status"]!.GetValue<int>());
        Assert.Contains("already disposed", (await host.SendAsync(HttpMethod.Post, $"/api/app/fixed-asset/{id}/dispose", new { disposalDate = "2025-06-02" })).ToJsonString());
    }

    [Fact]
    public async Task Depreciation_due_is_posted_for_one_asset_then_for_all_once_a_month()
    {
        var (category, bank) = await SetUpAsync("D1");
        var (expense, accumulated) = (await host.RoleAsync("ExpenseAccount"), await host.RoleAsync("AccumulatedDepreciation"));
        var one = await AssetAsync(category, bank, "FA-D1", "2024-01-10");
        var other = await AssetAsync(category, bank, "FA-D2", "2024-01-20");

        // A user who may not edit fixed assets runs no depreciation.
        using (var refused = host.Factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
            c.AddInMemoryCollection(new Dictionary<string, string?> { ["LocalUser:RefusedPermissions:0"] = "GeneralLedger.FixedAssets.Edit" }))))
        {
            var client = refused.CreateClient();
            foreach (var run in new[] { $"run-due-for-asset/{one}", "run-due-depreciation" })
                Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync($"/api/app/fixed-asset-depreciation/{run}?asOf=2024-04-05", null)).StatusCode);
        }

        // Run with asOf 2024-04-05 for asset "one" only; the other asset is left with no entries.
        var single = await host.SendAsync(HttpMethod.Post, $"/api/app/fixed-asset-depreciation/run-due-for-asset/{one}?asOf=2024-04-05");
        Assert.True(single["isSuccess"]!.GetValue<bool>(), single.ToJsonString());
        var otherList = await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset-depreciation?FixedAssetId={other}");
        Assert.Equal(0, otherList["value"]!["totalCount"]!.GetValue<int>());

        var all = await host.SendAsync(HttpMethod.Post, "/api/app/fixed-asset-depreciation/run-due-depreciation?asOf=2024-04-05");
        // The check asks for at least 2 because the bulk run is not limited to this test's assets.
        Assert.True(all["value"]!["periodsPosted"]!.GetValue<int>() >= 2, all.ToJsonString());
        var list = await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset-depreciation?FixedAssetId={one}&Sorting=PeriodDate");
        // Both assets were acquired in January 2024, and by 5 April the posted months are February
        // and March only; January gets no period, and no month appears twice.
        Assert.Equal([2, 3], list["value"]!["items"]!.AsArray().Select(d => d!["month"]!.GetValue<int>()));
        // The reference is FA-DEP-, the asset id without dashes, then yyyyMM; each period debits
        // the expense role 100 and credits accumulated depreciation 100.
        Assert.Equal([(expense, 100m, 0m), (accumulated, 0m, 100m)], (await host.JournalsAsync($"FA-DEP-{one:N}-202402")).OrderBy(j => j.Debit == 0));

        foreach (var asset in new[] { one, other })
        {
            var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset/{asset}");
            // Two months of 100 give accumulated depreciation of 200 and a net book value of 1200
            // − 200 = 1000 for both assets, so "one" was not charged again by the bulk run.
            Assert.Equal((200m, 1000m), (fetched["value"]!["accumulatedDepreciation"]!.GetValue<decimal>(), fetched["value"]!["netBookValue"]!.GetValue<decimal>()));
        }
    }

    [Fact]
    public async Task Depreciation_stops_at_the_salvage_value_and_leaves_the_asset_fully_depreciated()
    {
        var (category, bank) = await SetUpAsync("D3");
        // Cost 1200 and salvage 200 leave 1000 to depreciate, at an annual rate of 33%.
        var created = await host.SendAsync(HttpMethod.Post, "/api/app/fixed-asset", new
        {
            code = "FA-D3", name = "Press", categoryId = category, cost = 1200m, salvageValue = 200m, acquisitionDate = "2022-01-10",
            usefulLifeMonths = 12, annualRatePercent = 33m, fundingSource = 1, cashBankAccountId = bank
        });
        var id = created.Id();
        // The run date lies years past the 12-month life, so depreciation has to stop at the
        // salvage value.
        await host.SendAsync(HttpMethod.Post, $"/api/app/fixed-asset-depreciation/run-due-for-asset/{id}?asOf=2025-06-01");

        var list = await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset-depreciation?FixedAssetId={id}&MaxResultCount=200");
        // There are 37 periods and the smallest is 10, which shows a period cut short so the value
        // does not fall below salvage.
        Assert.Equal((37, 10m), (list["value"]!["totalCount"]!.GetValue<int>(), list["value"]!["items"]!.AsArray().Min(d => d!["amount"]!.GetValue<decimal>())));
        var fetched = (await host.SendAsync(HttpMethod.Get, $"/api/app/fixed-asset/{id}"))["value"]!;
        // Net book value ends at 200, equal to the salvage value; status 2 is the fully
        // depreciated state the test name describes.
        Assert.Equal((200m, 2), (fetched["netBookValue"]!.GetValue<decimal>(), fetched["status"]!.GetValue<int>()));
    }

    [Fact]
    public async Task The_workbook_template_validates_imports_and_exports_the_register()
    {
        await SetUpAsync("WB");
        var template = await DownloadAsync("download-template");
        var headers = template.GetSheet("Assets").GetRow(0).Cells.Select(c => c.StringCellValue).ToArray();
        // The template's header row has 17 columns, and Row below fills all 17 in order.
        Assert.Equal(17, headers.Length);

        // Values are placed by column position: index 16 is the branch, and indexes 12 to 15 are
        // left blank here.
        object[] Row(string kind, string code, decimal cost, string acquired, object opening, string through, string funding, string bankCode, string branch) =>
            [kind, code, "Asset " + code, "Vehicles WB", cost, "0", acquired, 12m, opening, through, funding, bankCode, "", "", "", "", branch];
        object[] purchase = Row("New Purchase", "WB-1", 600m, "2025-01-15", "", "", "CashBank", "BANK-WB", LocalUserBranch);
        // A take-on asset costing 1200 with 500 already depreciated through 2024-05, which the
        // import turns into a net book value of 700.
        object[] takeOn = Row("TakeOn", "WB-2", 1200m, "2024-01-15", 500m, "2024-05", "", "", "");
        // Column 13 carries the depreciation method text, which the imported asset reports as
        // method 2.
        takeOn[13] = "Declining balance";
        object[] unknownBranch = Row("New Purchase", "WB-3", 600m, "2025-01-15", "", "", "CashBank", "BANK-WB", Guid.NewGuid().ToString());

        var report = await UploadAsync("validate", PayableTests.Workbook("Assets", headers, purchase, takeOn, unknownBranch));
        Assert.False(report["value"]!["canImport"]!.GetValue<bool>(), report.ToJsonString());
        // Exactly one issue has severity 1, and the report says the file cannot be imported.
        var issue = report["value"]!["issues"]!.AsArray().Single(i => i!["severity"]!.GetValue<int>() == 1)!;
        // Row numbers count the header as row 1, so the third data row, the one with the unknown
        // branch, is row 4.
        Assert.Equal((4, "BranchNotFound"), (issue["rowNumber"]!.GetValue<int>(), issue["message"]!.GetValue<string>()));

        // The same workbook without the bad row imports successfully.
        var imported = await UploadAsync("import", PayableTests.Workbook("Assets", headers, purchase, takeOn));
        Assert.True(imported["isSuccess"]!.GetValue<bool>(), imported.ToJsonString());
        var list = await host.SendAsync(HttpMethod.Get, "/api/app/fixed-asset?SearchTerm=WB-");
        var assets = list["value"]!["items"]!.AsArray().ToDictionary(a => a!["code"]!.GetValue<string>());
        Assert.Equal(Guid.Parse(LocalUserBranch), assets["WB-1"]!["branchId"]!.GetValue<Guid>());
        Assert.Equal((true, 700m, 2), (assets["WB-2"]!["isTakeOn"]!.GetValue<bool>(), assets["WB-2"]!["netBookValue"]!.GetValue<decimal>(), assets["WB-2"]!["depreciationMethod"]!.GetValue<int>()));

        var export = (await DownloadAsync("download-export")).GetSheet("Register");
        // Column 11 of the register export must show TakeOn for the WB-2 row.
        Assert.Contains(Enumerable.Range(1, export.LastRowNum).Select(r => export.GetRow(r)), r => r.GetCell(0).StringCellValue == "WB-2" && r.GetCell(11).StringCellValue == "TakeOn");
    }
}
