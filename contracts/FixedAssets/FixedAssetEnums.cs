/*
 * Enumerations for fixed-asset status, depreciation method, funding source, import kind and import
 * severity, each numbered from 1.
 */
namespace RenneVel.GeneralLedger.FixedAssets;

public enum FixedAssetStatusEnum
{
    Active = 1, FullyDepreciated, Disposed
}

public enum DepreciationMethodEnum
{
    StraightLine = 1, DecliningBalance
}

public enum FixedAssetFundingSourceEnum
{
    CashBank = 1, TradePayables
}

public enum FixedAssetImportKindEnum
{
    NewPurchase = 1, TakeOn
}

public enum FixedAssetImportSeverityEnum
{
    Error = 1, Warning
}
