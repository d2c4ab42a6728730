using Volo.Abp.Settings;

namespace RenneVel.GeneralLedger.Settings;

/// <summary>
/// The settings the service reads. None has a default: unset means no period lock, no head-office
/// branch, the default revenue resolution and no rounding tolerance. Values come from the
/// configuration ("Settings:GeneralLedger.PeriodLockBeforeDate" and so on).
/// </summary>
public class GeneralLedgerSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        context.Add(
            new SettingDefinition("GeneralLedger.PeriodLockBeforeDate"),
            new SettingDefinition("GeneralLedger.HeadOfficeBranchId"),
            new SettingDefinition("GeneralLedger.LabRevenueAccountCode"),
            new SettingDefinition("GeneralLedger.RevenueAccountResolution"),
            new SettingDefinition("GeneralLedger.OpeningBalances.RoundingTolerance"));
    }
}
