namespace RenneVel.GeneralLedger.Account;

/// <summary>A system-account role: the identifier an account carries, its nature and whether it
/// parents a sub-ledger of per-party leaves.</summary>
public sealed record AccountRole(string Identifier, AccountDefaultTypeEnum Nature, bool IsSubLedgerParent);

/// <summary>
/// The system-account roles the services resolve by identifier. Roles of the built-in chart
/// template keep its postability: the non-postable ones, and the per-party leaf roles of posting,
/// are sub-ledger parents. Contra accounts carry the nature opposite to their root.
/// </summary>
public static class AccountRoleCatalog
{
    private const AccountDefaultTypeEnum Debit = AccountDefaultTypeEnum.Debit;
    private const AccountDefaultTypeEnum Credit = AccountDefaultTypeEnum.Credit;

    public static readonly IReadOnlyList<AccountRole> Roles = new List<AccountRole>
    {
        new("FixedAssets", Debit, false),
        new("AccumulatedDepreciation", Credit, false),
        new("InventoryAsset", Debit, false),
        new("PatientAccount", Debit, true),
        new("InsurerReceivable", Debit, true),
        new("AllowanceForDoubtfulClaims", Credit, false),
        new("CardAcquirerReceivable", Debit, false),
        new("UnclassifiedReceivableSuspense", Debit, false),
        new("PerformingPhysicianAccount", Credit, true),
        new("ReferringPhysicianAccount", Credit, true),
        new("VatInputRecoverable", Debit, false),
        new("ReceptionistAccount", Debit, true),
        new("CashBankAccount", Debit, true),
        new("VisaAccount", Debit, false),
        new("BranchAccount", Debit, true),
        new("ContractPartyUnbilled", Debit, true),
        new("CollectionsUnderSettlement", Debit, true),
        new("DisputedDeductions", Debit, true),
        new("CutoverClearing", Debit, false),
        new("TradePayables", Credit, false),
        new("VatOutputPayable", Credit, false),
        new("VatSettlement", Credit, false),
        new("UnearnedRevenue", Credit, false),
        new("PatientBalanceLiability", Credit, true),
        new("PatientAdvances", Credit, true),
        new("LoansPayable", Credit, true),
        new("LeaseLiability", Credit, true),
        new("CapitalAccount", Credit, false),
        new("RetainedEarnings", Credit, false),
        new("OpeningBalanceEquity", Credit, false),
        new("RevenueAccount", Credit, false),
        new("DiscountAccount", Debit, false),
        new("ContractualAdjustment", Debit, false),
        new("AssetDisposalGainLoss", Credit, false),
        new("Cogs", Debit, false),
        new("ExpenseAccount", Debit, false),
        new("AcquirerFeeExpense", Debit, false),
        new("WalletCashOutFee", Debit, false),
        new("BadDebtExpense", Debit, false),
        new("CashOverShort", Debit, false)
    };

    /// <summary>The role of that identifier, or null for a null or unknown one.</summary>
    public static AccountRole? Find(string? identifier) =>
        identifier == null ? null : Roles.FirstOrDefault(r => r.Identifier == identifier);
}
