using NPOI.SS.UserModel;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// Reads the "Chart of Accounts" sheet of an import workbook in the template's column order: code,
/// old code, Arabic name, English name, accepts entries (Yes/No), role identifier. Row 0 is the
/// header; rows without a code are skipped; RowNumber is the Excel row number. The error is
/// "EmptyFile" for a file without content or sheets and "SheetNotFound" when the sheet is missing.
/// </summary>
public static class CoaWorkbookParser
{
    public const string SheetName = "Chart of Accounts";

    public static List<CoaParsedRow> Parse(Stream stream, out string? error)
    {
        var rows = new List<CoaParsedRow>();
        error = null;
        if (stream.Length == 0)
        {
            error = "EmptyFile";
            return rows;
        }

        using var workbook = WorkbookFactory.Create(stream);
        if (workbook.NumberOfSheets == 0)
        {
            error = "EmptyFile";
            return rows;
        }

        var sheet = workbook.GetSheet(SheetName);
        if (sheet is null)
        {
            error = "SheetNotFound";
            return rows;
        }

        var formatter = new DataFormatter();
        string? Text(IRow row, int column)
        {
            var cell = row.GetCell(column);
            var text = cell is null ? null : formatter.FormatCellValue(cell)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        for (var r = 1; r <= sheet.LastRowNum; r++)
        {
            var row = sheet.GetRow(r);
            var code = row is null ? null : Text(row, 0);
            if (code is null) continue;

            rows.Add(new CoaParsedRow
            {
                RowNumber = r + 1,
                Code = code,
                OldCode = Text(row!, 1),
                ArabicName = Text(row!, 2),
                EnglishName = Text(row!, 3),
                IsPostable = Text(row!, 4)?.ToUpperInvariant() switch
                {
                    "YES" or "TRUE" or "1" => true,
                    "NO" or "FALSE" or "0" => false,
                    _ => null
                },
                Identifier = Text(row!, 5)
            });
        }

        return rows;
    }
}
