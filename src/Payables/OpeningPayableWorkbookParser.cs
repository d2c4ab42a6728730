/*
 * Turns an uploaded .xlsx stream into typed rows for two imports: open supplier invoices and
 * supplier master records. Both public parse methods share one reader that opens the workbook,
 * finds the sheet, maps header names to column indexes and collects the data rows. Helpers then
 * convert each cell into text, a decimal or a UTC date. A file-level problem comes back through
 * the out error with an empty list. A bad cell only adds a code to that row's Errors and leaves
 * the field null, so one bad row never stops the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.Payables
{
    /// <summary>
    /// One open-item row, where RowNumber is the 1-based spreadsheet row. A null field was either
    /// blank or failed to parse, and Errors tells which.
    /// </summary>
    public sealed class OpeningPayableParsedRow
    {
        public int RowNumber { get; set; }
        public string SupplierCode { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal? Amount { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }

    public sealed class SupplierParsedRow
    {
        public int RowNumber { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string TaxId { get; set; }
        public string VatRegistered { get; set; }
        public decimal? WhtPercent { get; set; }
        public string PaymentMethod { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }

    public static class OpeningPayableWorkbookParser
    {
        public const string OpenItemsSheetName = "OpenItems";
        public const string MasterSheetName = "Master";

        # region Open Items.

        /// <summary>
        /// Requires the Supplier Code and Invoice No headers; a missing optional column just yields
        /// null. The invoice date comes from Invoice Date, or from Month when that cell is absent
        /// or blank.
        /// </summary>
        public static List<OpeningPayableParsedRow> ParseOpenItems(Stream stream, out string error)
        {
            var sheet = Read(stream, OpenItemsSheetName, new[] { "Supplier Code", "Invoice No" }, out error);
            var rows = new List<OpeningPayableParsedRow>();
            if (sheet == null) return rows;

            // Every non-null row after the header becomes a result, so a row with no values comes
            // back with all fields null and no errors.
            foreach (var row in sheet.Rows)
            {
                var errors = new List<string>();
                var parsed = new OpeningPayableParsedRow
                {
                    RowNumber = row.RowNum + 1,
                    SupplierCode = Text(Cell(sheet, row, "Supplier Code")),
                    DocumentNumber = Text(Cell(sheet, row, "Invoice No")),
                    InvoiceDate = Date(Cell(sheet, row, "Invoice Date", "Month"), nameof(OpeningPayableParsedRow.InvoiceDate), errors),
                    DueDate = Date(Cell(sheet, row, "Due Date"), nameof(OpeningPayableParsedRow.DueDate), errors),
                    Amount = Number(Cell(sheet, row, "Amount"), nameof(OpeningPayableParsedRow.Amount), errors),
                };
                parsed.Errors.AddRange(errors);
                rows.Add(parsed);
            }

            return rows;
        }

        # endregion

        # region Master.

        /// <summary>
        /// Only Supplier Code is required in the header. WHT % goes through the number reader, so 3
        /// or "3.5" parses and a non-number adds InvalidNumber:WhtPercent.
        /// </summary>
        public static List<SupplierParsedRow> ParseMaster(Stream stream, out string error)
        {
            var sheet = Read(stream, MasterSheetName, new[] { "Supplier Code" }, out error);
            var rows = new List<SupplierParsedRow>();
            if (sheet == null) return rows;

            foreach (var row in sheet.Rows)
            {
                var errors = new List<string>();
                var parsed = new SupplierParsedRow
                {
                    RowNumber = row.RowNum + 1,
                    Code = Text(Cell(sheet, row, "Supplier Code")),
                    Name = Text(Cell(sheet, row, "Name")),
                    TaxId = Text(Cell(sheet, row, "Tax Id")),
                    VatRegistered = Text(Cell(sheet, row, "VAT registered")),
                    PaymentMethod = Text(Cell(sheet, row, "Payment Method")),
                    WhtPercent = Number(Cell(sheet, row, "WHT %"), nameof(SupplierParsedRow.WhtPercent), errors),
                };
                parsed.Errors.AddRange(errors);
                rows.Add(parsed);
            }

            return rows;
        }

        # endregion

        # region Readers.

        /// <summary>
        /// Result of Read: header names mapped to zero-based column indexes, compared
        /// case-insensitively, plus the data rows found.
        /// </summary>
        private sealed class SheetRead
        {
            public Dictionary<string, int> Columns { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public List<IRow> Rows { get; } = new List<IRow>();
        }

        /// <summary>
        /// Error codes are FileUnreadable when NPOI cannot open the stream, EmptyFile when there is
        /// no sheet or its first row is missing, and SheetNotFound when a required header is
        /// absent. On success error stays null, and the named sheet falls back to the first sheet.
        /// </summary>
        private static SheetRead Read(Stream stream, string sheetName, string[] requiredHeaders, out string error)
        {
            error = null;
            IWorkbook workbook;
            try
            {
                workbook = new XSSFWorkbook(stream);
            }
            catch (Exception)
            {
                error = "FileUnreadable";
                return null;
            }

            var sheet = workbook.GetSheet(sheetName) ?? (workbook.NumberOfSheets > 0 ? workbook.GetSheetAt(0) : null);
            var header = sheet?.GetRow(sheet.FirstRowNum);
            if (header == null)
            {
                error = "EmptyFile";
                return null;
            }

            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Blank header cells are ignored, and when a header name repeats, the first column
            // keeps it.
            for (var i = 0; i < header.LastCellNum; i++)
            {
                var name = Text(header.GetCell(i));
                if (!string.IsNullOrEmpty(name) && !columns.ContainsKey(name)) columns[name] = i;
            }

            if (requiredHeaders.Any(h => !columns.ContainsKey(h)))
            {
                error = "SheetNotFound";
                return null;
            }

            var result = new SheetRead { Columns = columns };
            // Starts after the header row. GetRow returns null for rows with no stored cells, and
            // those are skipped, so RowNumber values can jump.
            for (var r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                if (row != null) result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Tries each header name in order and returns the first existing, non-blank cell (blank as
        /// Text reads it, so empty or whitespace-only text too); for Invoice Date then Month, a blank
        /// Invoice Date cell falls through to Month.
        /// </summary>
        private static ICell Cell(SheetRead sheet, IRow row, params string[] names)
        {
            foreach (var name in names)
            {
                if (!sheet.Columns.TryGetValue(name, out var col)) continue;
                var cell = row.GetCell(col);
                if (cell != null && Text(cell) != null) return cell;
            }
            return null;
        }

        /// <summary>
        /// Formula cells are read through their cached result and numbers use invariant formatting.
        /// Whitespace-only text becomes null, so blank and missing cells look the same.
        /// </summary>
        private static string Text(ICell cell)
        {
            if (cell == null) return null;
            var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            var value = type switch
            {
                CellType.String => cell.StringCellValue,
                CellType.Numeric => cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
                CellType.Boolean => cell.BooleanCellValue.ToString(),
                _ => null,
            };
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Numeric cells convert directly. Text has its commas stripped and is parsed with
        /// invariant rules, e.g. "1,234.567891" becomes 1234.567891 and is rounded to 1234.56789.
        /// Unparsable text adds InvalidNumber:&lt;field&gt;.
        /// </summary>
        private static decimal? Number(ICell cell, string field, List<string> errors)
        {
            if (cell == null) return null;
            var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            if (type == CellType.Numeric) return Math.Round((decimal)cell.NumericCellValue, 5);

            var text = Text(cell);
            if (text == null) return null;
            if (decimal.TryParse(text.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                return Math.Round(value, 5);

            errors.Add($"InvalidNumber:{field}");
            return null;
        }

        /// <summary>
        /// Tried against the trimmed text with invariant culture; formats without a day, such as
        /// yyyy-MM, give the first day of that month.
        /// </summary>
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-MM", "dd/MM/yyyy", "d/M/yyyy", "yyyy/MM/dd", "yyyy/MM", "dd-MM-yyyy", "d-M-yyyy",
        };

        /// <summary>
        /// Numeric cells are treated as Excel serial dates and rejected when out of range, while
        /// text must match a DateFormats entry. Either way the time part is dropped and Kind is set
        /// to Utc.
        /// </summary>
        private static DateTime? Date(ICell cell, string field, List<string> errors)
        {
            if (cell == null) return null;
            var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;

            DateTime value;
            if (type == CellType.Numeric)
            {
                var date = DateUtil.IsValidExcelDate(cell.NumericCellValue) ? DateUtil.GetJavaDate(cell.NumericCellValue) : (DateTime?)null;
                if (date == null)
                {
                    errors.Add($"InvalidDate:{field}");
                    return null;
                }
                return DateTime.SpecifyKind(date.Value.Date, DateTimeKind.Utc);
            }

            var text = Text(cell);
            if (text == null) return null;
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                return DateTime.SpecifyKind(value.Date, DateTimeKind.Utc);

            errors.Add($"InvalidDate:{field}");
            return null;
        }

        # endregion
    }
}
