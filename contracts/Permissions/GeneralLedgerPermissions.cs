/*
 * Names every permission of the general ledger. All maps each parent to its child segments for the
 * definition provider, and the nested classes give compiled constants for the names that code
 * checks against.
 */
namespace RenneVel.GeneralLedger.Permissions;

public static class GeneralLedgerPermissions
{
    /// <summary>
    /// The prefix of every permission name; the provider joins it to each key of All with a dot.
    /// </summary>
    public const string GroupName = "GeneralLedger";

    /// <summary>Every permission of the service: a parent name with the names that grow from it.</summary>
    public static readonly Dictionary<string, string[]> All = new()
    {
        ["CashBank"] = ["Create", "Deposit", "Fund", "Reconcile"],
        ["ChartOfAccounts"] = ["Create", "Delete", "Edit", "Import", "ManageRoles"],
        ["Expenses"] = ["Create", "Delete", "Edit"],
        [nameof(ExpenseCategories)] = ["Create", "Delete", "Edit"],
        ["FixedAssetCategories"] = ["Create", "Delete", "Edit"],
        ["FixedAssets"] = ["Create", "Dispose", "Edit", "Import"],
        [nameof(Journals)] = ["Create"],
        ["LedgerTransactions"] = [],
        ["OpeningBalances"] = ["Post"],
        ["OpeningBalances.Batches"] = ["Approve", "Create", "Post", "Reverse"],
        ["Payables"] = ["ImportOpening", "Settle"],
        ["PeriodManagement"] = ["UnlockPosting"],
        ["PaymentInstruments"] = ["Create", "Edit"],
        ["Provisions"] = ["PostDoubtfulClaims"],
        ["ReceiptAccounts"] = ["Create", "Edit"],
        ["Reports"] = ["AccountTree", "ArAging", "BalanceSheet", "BankReconciliation", "ProfitAndLoss", "Revenue", "TrialBalance"]
    };

    /// <summary>
    /// Its constants spell out the same names the provider builds: Create is
    /// "GeneralLedger.ExpenseCategories.Create". The nameof key in All keeps the two in step if the
    /// class is renamed.
    /// </summary>
    public static class ExpenseCategories
    {
        public const string Default = GroupName + ".ExpenseCategories";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Journals
    {
        public const string Default = GroupName + ".Journals";
        public const string Create = Default + ".Create";
    }
}
