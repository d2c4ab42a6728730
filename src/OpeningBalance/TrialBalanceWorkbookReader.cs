/*
 * Turns the first sheet of an .xlsx trial balance into TrialBalanceRow records. Read opens the
 * workbook, checks the sheet size against a cap and maps header names to column indexes once. It
 * then walks each data row, pulling cells through Cell and Text and parsing the amounts, branch
 * and party fields. Each row keeps at most one Issue tag, checked in the order debit, credit,
 * negative, branch, party; later checks assign only when no tag is set, so the first problem wins.
 * Rows with problems are still returned, and the caller decides what to do with them.
 */
using System.Globalization;
using RenneVel.GeneralLedger.Journal;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>
/// One normalized <code>.xlsx</code> trial-balance row. Rows are returned in file order. <code>BranchId</code> is
/// optional on its own; <code>PartyType</code> and <code>PartyId</code> are given together or not at all.
/// <code>Issue</code> is a per-row validation tag the caller maps to a localized message in its preview result.
/// </summary>
public sealed record TrialBalanceRow(
    int RowNumber,
    string Code,
    decimal Debit,
    decimal Credit,
    Guid? BranchId,
    JournalPartyType? PartyType,
    Guid? PartyId,
    string Notes,
    string Issue);

/// <summary>
/// Reads a trial-balance workbook. Columns are matched by header, ignoring case and any non-letter characters, so
/// column order is not part of the contract and extra columns are ignored. Rows with no code, debit or credit are
/// skipped.
/// </summary>
public static class TrialBalanceWorkbookReader
{
    /// <summary>
    /// These are the tags stored in TrialBalanceRow.Issue; a row with no problem keeps null.
    /// </summary>
    public const string IssueNegativeAmount = "NegativeAmount";
    public const string IssueInvalidAmount = "InvalidAmount";
    public const string IssueInvalidBranch = "InvalidBranch";
    public const string IssueInvalidParty = "InvalidParty";

    /// <summary>
    /// Keys are header text already reduced to lower-case letters by MapColumns, so "Account Code"
    /// and "account_code" both become "accountcode" and map to "code". The values are the names
    /// that Cell looks up.
    /// </summary>
    private static readonly Dictionary<string, string> HeaderAliases = new(StringComparer.Ordinal)
    {
        ["code"] = "code",
        ["accountcode"] = "code",
        ["account"] = "code",
        ["debit"] = "debit",
        ["credit"] = "credit",
        ["branchid"] = "branch",
        ["branch"] = "branch",
        ["partytype"] = "partyType",
        ["partyid"] = "partyId",
        ["notes"] = "notes",
    };

    /// <summary>
    /// Reads just the first sheet of <paramref name="stream"/> and returns its rows in file order. The single-arg
    /// form never reports "too many rows" - a preview path caller that needs the <c>TooManyRows</c> flag uses the
    /// three-arg form instead.
    /// </summary>
    public static List<TrialBalanceRow> Read(Stream stream) => Read(stream, int.MaxValue, out _);

    /// <param name="maxRows">
    /// When the sheet's last row index exceeds this cap, the method returns <c>tooManyRows = true</c>
    /// along with a null row list immediately - before any per-cell parsing - so an oversize workbook
    /// fails fast without walking or materialising every row.
    /// </param>
    public static List<TrialBalanceRow> Read(Stream stream, int maxRows, out bool tooManyRows)
    {
        tooManyRows = false;
        // XSSFWorkbook reads only the OOXML .xlsx format and loads the whole stream when it is
        // built; it is closed (and the stream with it) on every way out.
        using IWorkbook workbook = new XSSFWorkbook(stream);
        if (workbook.NumberOfSheets == 0)
        {
            // A workbook with no sheets yields null rather than an empty list, with tooManyRows
            // false, so callers must check for null.
            return null;
        }

        ISheet sheet = workbook.GetSheetAt(0);
        // LastRowNum is zero-based and includes the header. With maxRows 500 and the header at
        // index 0, 500 data rows end at index 500 and pass; a 501st data row fails.
        if (sheet.LastRowNum > maxRows)
        {
            tooManyRows = true;
            return null;
        }

        // The first physical row is the header, whatever its index, and data starts on the row
        // after it.
        Dictionary<string, int> columns = MapColumns(sheet.GetRow(sheet.FirstRowNum));
        List<TrialBalanceRow> rows = [];

        for (int rowIndex = sheet.FirstRowNum + 1; rowIndex <= sheet.LastRowNum; rowIndex++)
        {
            IRow row = sheet.GetRow(rowIndex);
            // Rows with no stored cells come back null and are skipped; RowNumber still follows
            // the sheet index, so numbering matches the spreadsheet.
            if (row is null)
            {
                continue;
            }

            string code = Text(Cell(row, columns, "code"));
            string debitText = Text(Cell(row, columns, "debit"));
            string creditText = Text(Cell(row, columns, "credit"));
            // A row holding only notes, branch or party values is dropped too.
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(debitText) && string.IsNullOrWhiteSpace(creditText))
            {
                continue;
            }

            string issue = null;
            decimal debit = Amount(Cell(row, columns, "debit"), ref issue);

            decimal credit = Amount(Cell(row, columns, "credit"), ref issue);

            // A negative amount is tagged only when both amounts parsed cleanly. For example,
            // debit -5 with credit 1.234 keeps InvalidAmount.
            if (issue is null && (debit < 0 || credit < 0))
            {
                issue = IssueNegativeAmount;
            }

            Guid? branchId = null;
            string branchText = Text(Cell(row, columns, "branch"));
            if (!string.IsNullOrWhiteSpace(branchText))
            {
                // Guid.Empty is rejected the same way as unparseable text; BranchId stays null but
                // the row is kept.
                if (Guid.TryParse(branchText, out Guid parsedBranch) && parsedBranch != Guid.Empty)
                {
                    branchId = parsedBranch;
                }
                else
                {
                    issue ??= IssueInvalidBranch;
                }
            }

            string partyTypeText = Text(Cell(row, columns, "partyType"));
            string partyIdText = Text(Cell(row, columns, "partyId"));
            JournalPartyType? partyType = null;
            Guid? partyId = null;
            // If either party field is filled, both must be valid. A type without an id, or an id
            // without a type, tags InvalidParty and leaves both values null, keeping the pair
            // all-or-nothing.
            if (!string.IsNullOrWhiteSpace(partyTypeText) || !string.IsNullOrWhiteSpace(partyIdText))
            {
                if (TryPartyType(partyTypeText, out JournalPartyType parsedType)
                    && Guid.TryParse(partyIdText, out Guid parsedPartyId)
                    && parsedPartyId != Guid.Empty)
                {
                    partyType = parsedType;
                    partyId = parsedPartyId;
                }
                else
                {
                    issue ??= IssueInvalidParty;
                }
            }

            string notes = Text(Cell(row, columns, "notes"));

            // RowNumber is one-based, so index 4 becomes 5. Code is never null, and Notes is null
            // when blank or capped at 512 characters.
            rows.Add(new(
                RowNumber: rowIndex + 1,
                Code: code?.Trim() ?? string.Empty,
                Debit: debit,
                Credit: credit,
                BranchId: branchId,
                PartyType: partyType,
                PartyId: partyId,
                Notes: string.IsNullOrWhiteSpace(notes) ? null : Truncate(notes.Trim(), 512),
                Issue: issue));
        }

        return rows;
    }

    /// <summary>
    /// Builds the canonical-column-name → zero-based-column-index map from the header row. When the code, debit
    /// or credit header is missing, those three fall back to the first three columns. An unrecognised header is
    /// simply ignored.
    /// </summary>
    private static Dictionary<string, int> MapColumns(IRow header)
    {
        Dictionary<string, int> columns = new(StringComparer.Ordinal);
        if (header is not null)
        {
            foreach (ICell cell in header.Cells)
            {
                // Only letters are kept before lower-casing, so "Debit Amount" becomes
                // "debitamount" and matches no alias.
                string normalized = new((Text(cell) ?? string.Empty).Where(char.IsLetter).ToArray());
                normalized = normalized.ToLowerInvariant();
                // The first matching column wins, and a later duplicate such as a second "Account"
                // header is ignored.
                if (HeaderAliases.TryGetValue(normalized, out string canonical) && !columns.ContainsKey(canonical))
                {
                    columns[canonical] = cell.ColumnIndex;
                }
            }
        }

        // The fallback overwrites all three, even those already found. If only "credit" is
        // missing, a "code" found at column 3 moves to column 0; branch, party and notes keep
        // their detected indexes.
        if (!columns.ContainsKey("code") || !columns.ContainsKey("debit") || !columns.ContainsKey("credit"))
        {
            columns["code"] = 0;
            columns["debit"] = 1;
            columns["credit"] = 2;
        }

        return columns;
    }

    /// <summary>
    /// An unmapped column gives a null cell, which Text and Amount treat as blank. Code, debit and
    /// credit are always mapped.
    /// </summary>
    private static ICell Cell(IRow row, Dictionary<string, int> columns, string column)
        => columns.TryGetValue(column, out int index) ? row.GetCell(index) : null;

    private static string Text(ICell cell)
    {
        if (cell is null)
        {
            return null;
        }

        // Formula cells are read through their cached result type, meaning the value saved with
        // the file; nothing is recalculated.
        CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
        // Numbers use round-trip invariant formatting, so 1500 becomes "1500" with no grouping.
        // Booleans and error cells fall back to ToString.
        return type switch
        {
            CellType.String => cell.StringCellValue?.Trim(),
            CellType.Numeric => cell.NumericCellValue.ToString("R", CultureInfo.InvariantCulture),
            CellType.Blank => null,
            _ => cell.ToString()?.Trim(),
        };
    }

    /// <summary>
    /// Parses a debit/credit cell, falling back to <c>0m</c> for a blank cell (not an issue). A non-numeric value
    /// returns <c>0m</c>; an amount with sub-cent precision is returned as is. Both flag <c>issue</c> with
    /// <see cref="IssueInvalidAmount"/> (only the first issue on a row is kept).
    /// </summary>
    private static decimal Amount(ICell cell, ref string issue)
    {
        if (cell is null)
        {
            return 0m;
        }

        CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
        decimal value;
        if (type == CellType.Numeric)
        {
            // The double is converted to decimal, so 0.1 becomes 0.1m. A value beyond decimal's
            // range throws OverflowException, which is not caught here.
            value = (decimal)cell.NumericCellValue;
        }
        else if (type == CellType.Blank)
        {
            return 0m;
        }
        else
        {
            string text = Text(cell);
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0m;
            }

            // NumberStyles.Number allows a sign and thousands separators, so "1,250.50" parses to
            // 1250.50. Currency symbols and parentheses fail.
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            {
                issue ??= IssueInvalidAmount;
                return 0m;
            }
        }

        // For example, 12.345 rounds to 12.35, which differs, so it is tagged; 12.30 equals its
        // rounding and passes.
        if (Math.Round(value, 2) != value)
        {
            issue ??= IssueInvalidAmount;
        }

        return value;
    }

    private static bool TryPartyType(string text, out JournalPartyType partyType)
    {
        partyType = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Numeric text is cast to the enum and then checked against the two allowed members, so
        // any other number fails.
        if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte numeric))
        {
            partyType = (JournalPartyType)numeric;
            return partyType is JournalPartyType.Patient or JournalPartyType.Doctor;
        }

        // Strict allow-list - Enum.TryParse also accepts values that name no member.
        bool parsed = Enum.TryParse(text.Trim(), ignoreCase: true, out partyType);
        // The "or" pattern applies only to partyType, so this reads as parsed && (Patient or
        // Doctor).
        return parsed && partyType is JournalPartyType.Patient or JournalPartyType.Doctor;
    }

    /// <summary>
    /// Length is counted in UTF-16 chars.
    /// </summary>
    private static string Truncate(string value, int length) => value.Length <= length ? value : value[..length];
}
