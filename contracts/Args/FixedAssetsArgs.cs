/*
 * Passes fixed-asset data for purchases, take-ons, split updates, categories and monthly
 * depreciation postings. A purchase requires a depreciation method and an acquisition journal. A
 * take-on has no journal and may leave the method unset; instead it brings its opening accumulated
 * depreciation and the date it is depreciated through. Updates are split into descriptive fields
 * and depreciation settings, so one can change without the other.
 */
using RenneVel.GeneralLedger.FixedAssets;

namespace RenneVel.GeneralLedger.Args.FixedAssets;

public class CreateFixedAssetArgs
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
    public decimal Cost { get; set; }
    public decimal SalvageValue { get; set; }
    public DateTime AcquisitionDate { get; set; }
    public int UsefulLifeMonths { get; set; }
    public DepreciationMethodEnum DepreciationMethod { get; set; }
    public Guid AcquisitionJournalId { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

/// <summary>An asset taken on as it stands: no acquisition journal, its depreciation so far given.</summary>
public class CreateTakeOnFixedAssetArgs
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
    public decimal Cost { get; set; }
    public decimal SalvageValue { get; set; }
    public DateTime AcquisitionDate { get; set; }
    public int UsefulLifeMonths { get; set; }
    /// <summary>
    /// Nullable here but required on CreateFixedAssetArgs.
    /// </summary>
    public DepreciationMethodEnum? DepreciationMethod { get; set; }
    public decimal OpeningAccumulatedDepreciation { get; set; }
    /// <summary>
    /// Non-nullable, so a take-on always states how far it was depreciated, paired with
    /// OpeningAccumulatedDepreciation.
    /// </summary>
    public DateTime DepreciatedThroughDate { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

/// <summary>
/// Lacks code, cost, salvage value and dates, so these args cannot change an asset's valuation.
/// </summary>
public class UpdateFixedAssetDescriptiveArgs
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
}

/// <summary>A method left null keeps the asset's current one.</summary>
public class UpdateFixedAssetDepreciationSettingsArgs
{
    public DepreciationMethodEnum? DepreciationMethod { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

public class CreateFixedAssetCategoryArgs
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DefaultUsefulLifeMonths { get; set; }
}

/// <summary>
/// Same fields as the create args minus the Id.
/// </summary>
public class UpdateFixedAssetCategoryArgs
{
    public string Name { get; set; } = string.Empty;
    public int DefaultUsefulLifeMonths { get; set; }
}

/// <summary>
/// Identifies the period both as Year and Month and as PeriodDate. The journal and posted date are
/// required here, though FixedAssetDepreciationDto leaves them nullable.
/// </summary>
public class CreateFixedAssetDepreciationArgs
{
    public Guid Id { get; set; }
    public Guid FixedAssetId { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public DateTime PeriodDate { get; set; }
    public decimal Amount { get; set; }
    public Guid JournalId { get; set; }
    public DateTime PostedDate { get; set; }
}
