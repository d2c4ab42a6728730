/*
 * Tests payables through the host in two parts. An expense on credit opens a payable that is read
 * and partly settled, and over-settlement and zero settlement are refused. Supplier and
 * opening-payable workbooks are then validated and imported. Workbook builds the .xlsx bytes that
 * both tests upload, and the opening-balance tests reuse it for their sheets.
 */
using System.Text.Json.Nodes;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class PayableTests(HostFixture host)
{
    /// <summary>An .xlsx workbook with one sheet: a header row, then the rows (text that starts with "=" is a formula, saved with its value).</summary>
    internal static byte[] Workbook(string sheetName, string[] header, params object[][] rows)
    {
        // The header is prepended so it becomes row 0, and each data row gets its index plus one
        // as its row number.
        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet(sheetName);
        foreach (var (cells, r) in rows.Prepend(header).Select((cells, r) => (cells, r)))
        {
            var row = sheet.CreateRow(r);
            for (var c = 0; c < cells.Length; c++)
            {
                // Decimal cells become numeric cells (as double), text starting with = becomes a
                // formula without the =, and anything else is written as text, so an empty string
                // makes an empty text cell rather than a number.
                if (cells[c] is decimal number) row.CreateCell(c).SetCellValue((double)number);
                else if (cells[c] is string formula && formula.StartsWith('=')) row.CreateCell(c).SetCellFormula(formula[1..]);
                else row.CreateCell(c).SetCellValue(cells[c].ToString());
            }
        }
        // Evaluating all formula cells stores their computed results, so the written file holds
        // each formula's value alongside it.
        XSSFFormulaEvaluator.EvaluateAllFormulaCells(workbook);
        using var stream = new MemoryStream();
        workbook.Write(stream);
        // The workbook is written into memory and returned as the bytes to upload.
        return stream.ToArray();
    }

    [Fact]
    public async Task An_expense_on_credit_opens_a_payable_that_is_listed_read_and_settled_and_a_bad_settlement_is_refused()
    {
        var tradePayables = await host.RoleAsync("TradePayables");
        var (category, _, cash) = await ExpenseTests.SetUpAsync(host, "P1");
        var supplierId = Guid.NewGuid();
        // Settlement type 3 is the on-credit case: the expense opens a payable for the new
        // supplier id, which the list below filters on.
        var expense = await host.SendAsync(HttpMethod.Post, "/api/app/expense",
            new { amount = 100m, expenseDate = "2025-06-01", categoryId = category, settlementType = 3, supplierId, supplierName = "Acme" });
        Assert.True(expense["isSuccess"]!.GetValue<bool>(), expense.ToJsonString());

        var list = await host.SendAsync(HttpMethod.Get, $"/api/app/payable?SupplierId={supplierId}");
        var id = list["value"]!["items"]!.AsArray().Single()!["id"]!.GetValue<Guid>();
        var fetched = await host.SendAsync(HttpMethod.Get, $"/api/app/payable/{id}");
        Assert.Equal(("Category P1", 100m), (fetched["value"]!["categoryName"]!.GetValue<string>(), fetched["value"]!["outstanding"]!.GetValue<decimal>()));

        // Paying 30 of 100 leaves 70 outstanding and status 2.
        var settled = await host.SendAsync(HttpMethod.Post, $"/api/app/payable/{id}/settle", new { amount = 30m, cashBankAccountId = cash, settlementDate = "2025-06-10" });
        Assert.Equal((70m, 2), (settled["value"]!["outstanding"]!.GetValue<decimal>(), settled["value"]!["status"]!.GetValue<int>()));
        var before = await host.BalanceAsync(tradePayables);
        // 71 is more than the 70 left, so the settlement is refused and the TradePayables balance
        // does not change.
        var tooMuch = await host.SendAsync(HttpMethod.Post, $"/api/app/payable/{id}/settle", new { amount = 71m, cashBankAccountId = cash, settlementDate = "2025-06-10" });
        Assert.Contains("more than the outstanding", tooMuch.ToJsonString());
        Assert.Equal(before, await host.BalanceAsync(tradePayables));

        // A zero amount fails validation with status 400.
        var refused = await host.SendRefusedAsync(HttpMethod.Post, $"/api/app/payable/{id}/settle", new { amount = 0m, cashBankAccountId = cash, settlementDate = "2025-06-10" });
        Assert.Equal(400, refused.Status);
        Assert.Contains("settlement amount must be greater than zero", refused.Body);
    }

    [Fact]
    public async Task Suppliers_and_opening_payables_are_validated_and_imported_from_workbooks()
    {
        // The second row writes its VAT and payment-method values in other forms than the first,
        // and both rows still validate as new suppliers that can be imported.
        var master = Workbook("Master", ["Supplier Code", "Name", "VAT registered", "WHT %", "Payment Method"],
            ["SUP-A", "Alpha Supplies", "Yes", 3m, "Bank Transfer"], ["SUP-B", "Beta Trading", "no", 0m, "wire"]);
        var suppliers = await host.UploadAsync("/api/app/opening-payable-import/validate-suppliers", master);
        Assert.Equal((2, true), (suppliers["value"]!["createCount"]!.GetValue<int>(), suppliers["value"]!["canImport"]!.GetValue<bool>()));
        Assert.True((await host.UploadAsync("/api/app/opening-payable-import/import-suppliers", master))["value"]!["imported"]!.GetValue<bool>());

        // The lower-case code sup-a still matches SUP-A, and the amounts 250 and 40.5 total 290.5.
        var openItems = Workbook("OpenItems", ["Supplier Code", "Invoice No", "Invoice Date", "Due Date", "Amount"],
            ["sup-a", "INV-1", "2024-12-20", "2025-01-20", 250m], ["SUP-B", "INV-7", "2024-12-28", "2025-01-28", 40.5m]);
        (string, string)[] options = [("openingDate", "2024-12-31"), ("force", "true")];
        var report = await host.UploadAsync("/api/app/opening-payable-import/validate", openItems, options);
        Assert.Equal((2, 290.5m, true), (report["value"]!["payableCount"]!.GetValue<int>(),
            report["value"]!["totalAmount"]!.GetValue<decimal>(), report["value"]!["canImport"]!.GetValue<bool>()));

        // Imported with the same options; the Alpha search then finds the single 250 payable.
        var imported = await host.UploadAsync("/api/app/opening-payable-import/import", openItems, options);
        Assert.True(imported["value"]!["imported"]!.GetValue<bool>(), imported.ToJsonString());
        var payables = await host.SendAsync(HttpMethod.Get, "/api/app/payable?Search=Alpha");
        Assert.Equal(250m, payables["value"]!["items"]!.AsArray().Single()!["amount"]!.GetValue<decimal>());

        // Validating the same file again flags the rows as AlreadyImported and blocks the import,
        // even with force set.
        var again = await host.UploadAsync("/api/app/opening-payable-import/validate", openItems, options);
        Assert.Contains("AlreadyImported", again.ToJsonString());
        Assert.False(again["value"]!["canImport"]!.GetValue<bool>());

        // An Invoice Date cell of spaces is blank: the date comes from Month.
        var byMonth = await host.UploadAsync("/api/app/opening-payable-import/validate", Workbook("OpenItems",
            ["Supplier Code", "Invoice No", "Invoice Date", "Month", "Amount"], ["SUP-A", "INV-9", "  ", "2024-12", 10m]), options);
        // A Month value gives the first day of that month as the invoice date.
        Assert.True(byMonth["value"]!["canImport"]!.GetValue<bool>(), byMonth.ToJsonString());
        Assert.StartsWith("2024-12-01", byMonth["value"]!["rows"]![0]!["invoiceDate"]!.GetValue<string>());
    }
}
