/*
 * Drives the chart-of-accounts import endpoints: it reads the root catalog and template, then
 * validates and imports a workbook built from the current export plus three new rows. A second
 * round exports again, drops one account, and imports with parking turned on, after which the
 * parked account is closed. Accounts are checked both through the API and directly in the
 * repository resolved from the host's services.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using RenneVel.GeneralLedger.Account;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class ChartOfAccountsImportTests(HostFixture host)
{
    private const string Url = "/api/app/chart-of-accounts-import";

    /// <summary>
    /// Download actions are POSTs that return an .xlsx workbook, which HostFixture.DownloadAsync
    /// opens.
    /// </summary>
    private Task<XSSFWorkbook> DownloadAsync(string action) => host.DownloadAsync($"{Url}/{action}");

    /// <summary>
    /// The options object travels as a JSON string in a multipart form field named "input" beside
    /// the file.
    /// </summary>
    private Task<JsonNode> UploadAsync(string action, byte[] workbook, object input) =>
        host.UploadAsync($"{Url}/{action}", workbook, ("input", System.Text.Json.JsonSerializer.Serialize(input)));

    [Fact]
    public async Task The_template_setup_and_the_template_workbook_hold_the_catalog()
    {
        var setup = await host.SendAsync(HttpMethod.Get, $"{Url}/template-setup");
        Assert.Equal(["1", "2", "3", "4", "5"], setup["value"]!["roots"]!.AsArray().Select(r => r!["code"]!.GetValue<string>()));

        using var template = await DownloadAsync("download-template");
        var sheet = template.GetSheet("Chart of Accounts");
        Assert.Equal(("Account Code", "1", "Assets"), (sheet.GetRow(0).GetCell(0).StringCellValue, sheet.GetRow(1).GetCell(0).StringCellValue, sheet.GetRow(1).GetCell(3).StringCellValue));
        // LastRowNum is zero-based, so 87 means the header plus 87 account rows.
        Assert.Equal(87, sheet.LastRowNum);
        // The read-me title must be real text, not the bare resource key.
        Assert.NotEqual("CoaTemplateReadMeTitle", template.GetSheet("Read me").GetRow(0).GetCell(0).StringCellValue);
    }

    [Fact]
    public async Task A_workbook_is_validated_imported_exported_and_reimported_parking_the_left_out_account_which_is_then_closed()
    {
        // The roots option declares Q7 as a new root with account type 1.
        var input = new { roots = new[] { new { code = "Q7", accountType = 1 } } };
        // The chart is imported whole: the accounts that other tests made stand in the file beside the new ones.
        using var current = await DownloadAsync("download-export");
        var rows = current.GetSheet("Chart of Accounts");
        // The parent column is left blank, yet the assertions below expect Q701 and Q702 under Q7
        // at depth 1.
        foreach (var values in new[] { new[] { "Q7", "", "ق", "Imported assets", "No" }, ["Q701", "", "ق ١", "Imported cash", "Yes"], ["Q702", "", "ق ٢", "Imported bank", "Yes"] })
        {
            // LastRowNum + 1 appends each new row after the existing exported rows.
            var row = rows.CreateRow(rows.LastRowNum + 1);
            for (var i = 0; i < values.Length; i++) row.CreateCell(i).SetCellValue(values[i]);
        }
        using var first = new MemoryStream();
        // The true argument leaves the MemoryStream open, so ToArray can read it next.
        current.Write(first, true);
        var workbook = first.ToArray();

        var report = (await UploadAsync("validate", workbook, input))["value"]!;
        // Only the three Q7 rows count as new; the re-sent existing accounts are not created
        // again.
        Assert.Equal((true, 3), (report["canImport"]!.GetValue<bool>(), report["willCreate"]!.GetValue<int>()));
        Assert.True((await UploadAsync("import", workbook, input))["isSuccess"]!.GetValue<bool>());

        var accounts = (await host.Factory.Services.GetRequiredService<IRepository<AccountEntity, Guid>>().GetListAsync(a => a.Code.StartsWith("Q7")))
            .ToDictionary(a => a.Code);
        var root = accounts["Q7"].Id;
        // Q7 is its own root, and its children point to it both as root and as parent.
        Assert.Equal((root, root, root, 1), (accounts["Q7"].RootId, accounts["Q701"].RootId, accounts["Q702"].ParentId!.Value, accounts["Q702"].Depth));

        // The export round-trips: every exported row but Q702 goes back, and Q702 is parked, then closed.
        using var export = await DownloadAsync("download-export");
        var sheet = export.GetSheet("Chart of Accounts");
        // Range(1, LastRowNum) skips header row 0 and covers every data row; Single requires Q702
        // to appear exactly once.
        var q702 = Enumerable.Range(1, sheet.LastRowNum).Single(r => sheet.GetRow(r).GetCell(0).StringCellValue == "Q702");
        Assert.Equal("Q7", sheet.GetRow(q702).GetCell(8).StringCellValue);
        // With its row removed, Q702 has no match in the file, which is what the parking option
        // acts on.
        sheet.RemoveRow(sheet.GetRow(q702));
        using var stream = new MemoryStream();
        export.Write(stream, true);

        var parking = new { parkUnmappedOldAccounts = true };
        var parkReport = (await UploadAsync("validate", stream.ToArray(), parking))["value"]!;
        Assert.True(parkReport["canImport"]!.GetValue<bool>(), parkReport.ToJsonString());
        Assert.Equal("Q702", parkReport["parkedAccounts"]!.AsArray().Single()!["code"]!.GetValue<string>());
        Assert.True((await UploadAsync("import", stream.ToArray(), parking))["isSuccess"]!.GetValue<bool>());

        var closed = await host.SendAsync(HttpMethod.Post, $"{Url}/close-parked-accounts");
        // The check asks for at least one rather than exactly one, so other parked accounts in the
        // shared database do not break it.
        Assert.True(closed["value"]!.GetValue<int>() >= 1, closed.ToJsonString());
        var parked = await host.SendAsync(HttpMethod.Get, $"/api/app/account/{accounts["Q702"].Id}");
        Assert.False(parked["value"]!["isPostable"]!.GetValue<bool>());
        // After closing, Q702 is no longer postable and has been moved out from under Q7.
        Assert.NotEqual(root, parked["value"]!["parentId"]!.GetValue<Guid>());
    }
}
