namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// The park roots of the chart import: one top-level heading per account type, under which the
/// accounts an imported file leaves out are kept. Each carries its own identifier and the nature of
/// its section.
/// </summary>
public static class CoaParkCatalog
{
    private static readonly Dictionary<AccountTypeEnum, string> Identifiers = new()
    {
        [AccountTypeEnum.Asset] = "ParkAsset",
        [AccountTypeEnum.Liability] = "ParkLiability",
        [AccountTypeEnum.Equity] = "ParkEquity",
        [AccountTypeEnum.Revenue] = "ParkRevenue",
        [AccountTypeEnum.Expense] = "ParkExpense"
    };

    public static IEnumerable<string> AllIdentifiers => Identifiers.Values;

    public static string IdentifierOf(AccountTypeEnum accountType) => Identifiers[accountType];

    public static string NameKeyOf(AccountTypeEnum accountType) => "CoaParkRoot:" + Identifiers[accountType];

    public static AccountDefaultTypeEnum NatureOf(AccountTypeEnum accountType) =>
        accountType is AccountTypeEnum.Asset or AccountTypeEnum.Expense
            ? AccountDefaultTypeEnum.Debit
            : AccountDefaultTypeEnum.Credit;

    public static bool IsParkIdentifier(string? identifier) =>
        identifier is not null && Identifiers.ContainsValue(identifier);
}
