namespace RenneVel.GeneralLedger.FixedAssets;

public enum FixedAssetStatusEnum
{
    Active = 1, FullyDepreciated, Disposed
}

public enum DepreciationMethodEnum
{
    StraightLine = 1, DecliningBalance
}

/// <summary>Cash is the name the create validator gives the cash-or-bank source.</summary>
public enum FixedAssetFundingSourceEnum
{
    CashBank = 1, TradePayables, Cash = CashBank
}

public enum FixedAssetImportKindEnum
{
    NewPurchase = 1, TakeOn
}

public enum FixedAssetImportSeverityEnum
{
    Error = 1, Warning
}
