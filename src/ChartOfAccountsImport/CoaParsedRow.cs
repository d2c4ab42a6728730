/*
 * Holds the raw values of one imported row; every value except RowNumber is nullable, so a blank
 * cell can stay null.
 */
namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// One parsed spreadsheet row of a chart-of-accounts import.
/// </summary>
public sealed class CoaParsedRow
{
    /// <summary>
    /// Set by whatever fills the row; this class fixes no numbering base.
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>The account code.</summary>
    public string? Code { get; set; }

    /// <summary>The old code of the account.</summary>
    public string? OldCode { get; set; }

    public string? ArabicName { get; set; }

    public string? EnglishName { get; set; }

    /// <summary>Whether the account is postable; <c>null</c> when unknown.</summary>
    public bool? IsPostable { get; set; }

    /// <summary>The identifier value of the row.</summary>
    public string? Identifier { get; set; }
}
