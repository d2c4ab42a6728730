namespace RenneVel.GeneralLedger.Entities.FixedAssets;

/// <summary>The category service and mapper import this namespace; the entities stand in RenneVel.GeneralLedger.FixedAssets.</summary>
public static class FixedAssetEntitiesNamespace
{
}
