/*
 * Turns an uploaded .xlsx fixed-asset sheet into a list of parsed rows, plus one error code for
 * whole-file problems. Parse picks the sheet, maps header text to column indexes, and refuses
 * export files and sheets lacking the Kind or Asset Code columns. It then walks the data rows.
 * Each cell is found by header through Cell, then converted by Text, Money or Date. A failed
 * conversion appends a code to the row's Errors and leaves the field null, so one bad cell never
 * stops the rest. When the out error is set, the returned list is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.FixedAssets
{
    /// <summary>
    /// One parsed asset row. Every header is resolved by name and every value is
    /// converted under one culture, so no column is read by position. Per-row
    /// findings travel with the row instead of aborting the file.
    /// </summary>
    public sealed class FixedAssetParsedRow
    {
        /// <summary>
        /// One-based sheet row number, matching the numbering Excel displays.
        /// </summary>
        public int RowNumber { get; set; }
        public string? Kind { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
        /// <summary>
        /// Amounts carry at most five decimal places; null means the cell was blank, absent or
        /// unreadable.
        /// </summary>
        public decimal? Cost { get; set; }
        public decimal? SalvageValue { get; set; }
        /// <summary>
        /// Dates are midnight values with Kind set to Utc.
        /// </summary>
        public DateTime? AcquisitionDate { get; set; }
        /// <summary>
        /// Set only when the cell holds a whole number within int range.
        /// </summary>
        public int? UsefulLifeMonths { get; set; }

        public decimal? OpeningAccumulatedDepreciation { get; set; }
        public DateTime? DepreciatedThroughDate { get; set; }
        public string? FundingSource { get; set; }
        public string? CashBankAccountCode { get; set; }

        public string? Method { get; set; }
        public decimal? AnnualRatePercent { get; set; }
        public DateTime? DepreciationStartDate { get; set; }

        public string? BranchId { get; set; }

        /// <summary>
        /// Entries look like "InvalidNumber:Cost" or "InvalidDate:AcquisitionDate"; the part after
        /// the colon is the key passed to Money or Date, which is not always the property name,
        /// e.g. "RatePercent" or "DepreciatedThrough".
        /// </summary>
        public List<string> Errors { get; } = new();
    }

    /// <summary>
    /// Reads the Fixed-Asset template. Columns are resolved by header name.
    /// </summary>
    public static class FixedAssetWorkbookParser
    {
        /// <summary>
        /// Looked up first; if the workbook has no sheet by this name, its first sheet is read
        /// instead.
        /// </summary>
        public const string SheetName = "Assets";

        /// <summary>
        /// The template's header list.
        /// </summary>
        public static readonly string[] Headers =
        {
            "Kind", "Asset Code", "Asset Name", "Category", "Cost", "Salvage Value",
            "Acquisition Date", "Useful Life (Months)", "Opening Accumulated Depreciation",
            "Depreciated Through", "Funding Source", "Cash/Bank Account Code", "Description",
            "Method", "Rate %", "Start Date", "Branch Id"
        };

        /// <summary>Columns only an export carries; a file holding any of them is
        /// refused instead of imported.</summary>
        private static readonly string[] ExportOnlyHeaders =
            { "Accumulated Depreciation", "Net Book Value", "Status" };

        // The string date layouts accepted.
        private static readonly string[] DateFormats =
            { "yyyy-MM-dd", "yyyy-MM", "dd/MM/yyyy", "d/M/yyyy", "yyyy/MM/dd", "yyyy/MM" };

        /// <summary>
        /// The stream is opened with XSSFWorkbook, so it must hold an .xlsx workbook; the
        /// whole-file codes are EmptyFile, ExportNotImportable and SheetNotFound, checked in that
        /// order.
        /// </summary>
        public static List<FixedAssetParsedRow> Parse(Stream stream, out string? error)
        {
            error = null;
            IWorkbook workbook = new XSSFWorkbook(stream);
            ISheet? sheet = workbook.GetSheet(SheetName) ?? (workbook.NumberOfSheets > 0 ? workbook.GetSheetAt(0) : null);
            IRow? header = sheet?.GetRow(sheet.FirstRowNum);
            // A workbook with no sheets, or a sheet with no header row, ends here with EmptyFile.
            if (header == null) { error = "EmptyFile"; return new List<FixedAssetParsedRow>(); }

            // Header names match case-insensitively, so "asset code" finds the Asset Code column;
            // when a name repeats, the leftmost column keeps it.
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // LastCellNum is one past the last cell index, so the loop stops at the header's last
            // cell; empty header cells are skipped.
            for (int c = 0; c < header.LastCellNum; c++)
            {
                string? name = header.GetCell(c)?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(name) && !columns.ContainsKey(name)) columns[name] = c;
            }

            // Before the generic "SheetNotFound": an export file also carries the "Assets"
            // sheet name, so the mistake is named here.
            if (ExportOnlyHeaders.Any(columns.ContainsKey)) { error = "ExportNotImportable"; return new List<FixedAssetParsedRow>(); }

            // Only Kind and Asset Code are required; any other missing column just leaves its
            // field null on every row.
            if (!columns.ContainsKey("Asset Code") || !columns.ContainsKey("Kind")) { error = "SheetNotFound"; return new List<FixedAssetParsedRow>(); }

            var rows = new List<FixedAssetParsedRow>();
            // Data starts on the row after the header; rows absent from the sheet come back null
            // from GetRow and are skipped.
            for (int r = sheet!.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                IRow? row = sheet.GetRow(r);
                if (row == null) continue;

                // With the header in sheet row 0, the first data row has r = 1 and reports
                // RowNumber 2.
                var parsed = new FixedAssetParsedRow
                {
                    RowNumber = r + 1,
                    Kind = Text(Cell(row, "Kind", columns)),
                    Code = Text(Cell(row, "Asset Code", columns)),
                    Name = Text(Cell(row, "Asset Name", columns)),
                    Category = Text(Cell(row, "Category", columns)),
                    FundingSource = Text(Cell(row, "Funding Source", columns)),
                    CashBankAccountCode = Text(Cell(row, "Cash/Bank Account Code", columns)),
                    Description = Text(Cell(row, "Description", columns)),
                    Method = Text(Cell(row, "Method", columns)),
                    BranchId = Text(Cell(row, "Branch Id", columns))
                };
                // Rate % and Start Date are converted before the blank-row test below, so this
                // runs even for rows that are then dropped.
                parsed.AnnualRatePercent = Money(Cell(row, "Rate %", columns), "RatePercent", parsed);
                parsed.DepreciationStartDate = Date(Cell(row, "Start Date", columns), "DepreciationStartDate", parsed);
                // A row whose Kind, Code and Name are all blank is not returned, whatever its
                // other cells hold.
                if (string.IsNullOrWhiteSpace(parsed.Code) && string.IsNullOrWhiteSpace(parsed.Name) && string.IsNullOrWhiteSpace(parsed.Kind)) continue;

                parsed.Cost = Money(Cell(row, "Cost", columns), "Cost", parsed);
                parsed.SalvageValue = Money(Cell(row, "Salvage Value", columns), "SalvageValue", parsed);
                parsed.OpeningAccumulatedDepreciation = Money(Cell(row, "Opening Accumulated Depreciation", columns), "OpeningAccumulatedDepreciation", parsed);
                parsed.AcquisitionDate = Date(Cell(row, "Acquisition Date", columns), "AcquisitionDate", parsed);
                parsed.DepreciatedThroughDate = Date(Cell(row, "Depreciated Through", columns), "DepreciatedThrough", parsed);

                // Useful life goes through Money and is rounded to five places first, so 36.000001
                // becomes 36 and passes while 36.5 fails the whole-number test.
                decimal? life = Money(Cell(row, "Useful Life (Months)", columns), "UsefulLifeMonths", parsed);
                if (life.HasValue)
                {
                    // Whole numbers outside the int range are refused as well, so the cast below
                    // cannot overflow.
                    if (life.Value != Math.Floor(life.Value) || life.Value > int.MaxValue || life.Value < int.MinValue) parsed.Errors.Add("InvalidNumber:UsefulLifeMonths");
                    else parsed.UsefulLifeMonths = (int)life.Value;
                }
                rows.Add(parsed);
            }
            return rows;
        }

        /// <summary>
        /// Returns null both when the sheet lacks the column and when the row has no cell there, so
        /// a missing column reads like a blank cell.
        /// </summary>
        private static ICell? Cell(IRow row, string name, Dictionary<string, int> columns)
        {
            return columns.TryGetValue(name, out int index) ? row.GetCell(index) : null;
        }

        /// <summary>
        /// Converts a cell to its trimmed text; an empty or blank value becomes null.
        /// </summary>
        private static string? Text(ICell? cell)
        {
            if (cell == null) return null;
            // A formula cell is read by the type of its cached result, never as formula text.
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            string? raw;
            switch (type)
            {
                case CellType.String: raw = cell.StringCellValue; break;
                // Numbers become invariant-culture text, e.g. 1234.5 gives "1234.5", so a numeric
                // code cell still yields a Code string.
                case CellType.Numeric: raw = cell.NumericCellValue.ToString(CultureInfo.InvariantCulture); break;
                case CellType.Boolean: raw = cell.BooleanCellValue.ToString(); break;
                // Blank and error cells give null.
                default: raw = null; break;
            }
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }

        private static decimal? Money(ICell? cell, string field, FixedAssetParsedRow row)
        {
            if (cell == null) return null;
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            // Numeric cells skip text parsing; the double becomes a decimal rounded to five
            // places, e.g. 12.3456789 gives 12.34568.
            if (type == CellType.Numeric) return Math.Round((decimal)cell.NumericCellValue, 5);

            string? text = Text(cell);
            if (text == null) return null;
            // Commas are removed before parsing, so "1,234.50" reads as 1234.50; a leading sign is
            // still accepted.
            if (decimal.TryParse(text.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return Math.Round(value, 5);
            // Unparseable text records InvalidNumber with the field key and leaves the value null.
            row.Errors.Add("InvalidNumber:" + field);
            return null;
        }

        /// <summary>
        /// Dates arrive as a real Excel date cell or as a string in one of the fixed
        /// layouts. Guessing from a string's shape would let 03/04/2026 mean either
        /// April 3 or March 4.
        /// </summary>
        private static DateTime? Date(ICell? cell, string field, FixedAssetParsedRow row)
        {
            if (cell == null) return null;
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;

            if (type == CellType.Numeric)
            {
                // A numeric cell counts as an Excel serial date only when DateUtil accepts it as
                // valid.
                DateTime? date = DateUtil.IsValidExcelDate(cell.NumericCellValue) ? DateUtil.GetJavaDate(cell.NumericCellValue) : null;
                if (date == null) { row.Errors.Add("InvalidDate:" + field); return null; }
                // Time of day is dropped and the Kind set to Utc, so every returned date is
                // midnight UTC.
                return DateTime.SpecifyKind(date.Value.Date, DateTimeKind.Utc);
            }

            string? text = Text(cell);
            if (text == null) return null;
            // Month-only layouts give the first of the month, so "2026-03" becomes 1 March 2026;
            // slash layouts are day first, so "5/4/2026" is 5 April.
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
            // Any other text, including a real date written in another layout, records InvalidDate
            // with the field key.
            row.Errors.Add("InvalidDate:" + field);
            return null;
        }
    }
}
