using RenneVel.GeneralLedger.Args.FixedAssets;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// A fixed asset of the register. A purchase is linked to the debit leg of its acquisition
/// journal; a take-on comes in with the depreciation it already carries and posts nothing.
/// Net book value is cost less accumulated depreciation; it never goes below the salvage value.
/// </summary>
public class FixedAssetEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public Guid CategoryId { get; private set; }
    public decimal Cost { get; private set; }
    public decimal SalvageValue { get; private set; }
    public DateTime AcquisitionDate { get; private set; }
    public int UsefulLifeMonths { get; private set; }
    public DepreciationMethodEnum DepreciationMethod { get; private set; }
    public FixedAssetStatusEnum Status { get; private set; }
    public decimal AccumulatedDepreciation { get; private set; }
    public decimal NetBookValue { get; private set; }
    public Guid? AcquisitionJournalId { get; private set; }
    public bool IsTakeOn { get; private set; }
    public decimal OpeningAccumulatedDepreciation { get; private set; }
    public DateTime? DepreciatedThroughDate { get; private set; }
    public DateTime? DisposalDate { get; private set; }
    public Guid? DisposalJournalId { get; private set; }
    public decimal? AnnualRatePercent { get; private set; }
    public DateTime? DepreciationStartDate { get; private set; }
    public Guid? BranchId { get; private set; }

    protected FixedAssetEntity()
    {
    }

    public static FixedAssetEntity Create(CreateFixedAssetArgs args) => new()
    {
        Id = args.Id,
        Code = args.Code,
        Name = args.Name,
        Description = args.Description,
        CategoryId = args.CategoryId,
        Cost = args.Cost,
        SalvageValue = args.SalvageValue,
        AcquisitionDate = args.AcquisitionDate,
        UsefulLifeMonths = args.UsefulLifeMonths,
        DepreciationMethod = args.DepreciationMethod,
        AcquisitionJournalId = args.AcquisitionJournalId,
        AnnualRatePercent = args.AnnualRatePercent,
        DepreciationStartDate = args.DepreciationStartDate,
        BranchId = args.BranchId,
        Status = FixedAssetStatusEnum.Active,
        NetBookValue = args.Cost
    };

    public static FixedAssetEntity CreateTakeOn(CreateTakeOnFixedAssetArgs args) => new()
    {
        Id = args.Id,
        Code = args.Code,
        Name = args.Name,
        Description = args.Description,
        CategoryId = args.CategoryId,
        Cost = args.Cost,
        SalvageValue = args.SalvageValue,
        AcquisitionDate = args.AcquisitionDate,
        UsefulLifeMonths = args.UsefulLifeMonths,
        DepreciationMethod = args.DepreciationMethod ?? DepreciationMethodEnum.StraightLine,
        IsTakeOn = true,
        OpeningAccumulatedDepreciation = args.OpeningAccumulatedDepreciation,
        AccumulatedDepreciation = args.OpeningAccumulatedDepreciation,
        NetBookValue = args.Cost - args.OpeningAccumulatedDepreciation,
        DepreciatedThroughDate = args.DepreciatedThroughDate,
        AnnualRatePercent = args.AnnualRatePercent,
        DepreciationStartDate = args.DepreciationStartDate,
        BranchId = args.BranchId,
        Status = FixedAssetStatusEnum.Active
    };

    public void UpdateDescriptive(UpdateFixedAssetDescriptiveArgs args)
    {
        Name = args.Name;
        Description = args.Description;
        CategoryId = args.CategoryId;
    }

    public void UpdateDepreciationSettings(UpdateFixedAssetDepreciationSettingsArgs args)
    {
        DepreciationMethod = args.DepreciationMethod ?? DepreciationMethod;
        AnnualRatePercent = args.AnnualRatePercent;
        DepreciationStartDate = args.DepreciationStartDate;
        BranchId = args.BranchId;
    }

    /// <summary>
    /// The first month to depreciate: the start date's month where one is set, else the month after
    /// a take-on's depreciated-through date, else the month after acquisition.
    /// </summary>
    public DateTime FirstDepreciationPeriod()
    {
        var first = DepreciationStartDate
                    ?? (IsTakeOn && DepreciatedThroughDate.HasValue ? DepreciatedThroughDate.Value : AcquisitionDate).AddMonths(1);
        return new DateTime(first.Year, first.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// The straight-line charge of one month, rounded to cents: the depreciable base (cost less
    /// salvage) times the annual rate over twelve where a rate is set, else over the useful life;
    /// never more than what stands above the salvage value.
    /// </summary>
    public decimal NextDepreciationAmount()
    {
        var remaining = NetBookValue - SalvageValue;
        if (remaining <= 0m || UsefulLifeMonths <= 0)
            return 0m;
        var depreciable = Cost - SalvageValue;
        var monthly = AnnualRatePercent is > 0m
            ? depreciable * AnnualRatePercent.Value / 1200m
            : depreciable / UsefulLifeMonths;
        return Math.Min(remaining, Math.Round(monthly, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>Adds a month's charge; an asset down to its salvage value is fully depreciated.</summary>
    public void RecordDepreciation(decimal amount)
    {
        AccumulatedDepreciation += amount;
        NetBookValue = Cost - AccumulatedDepreciation;
        if (NetBookValue <= SalvageValue)
            Status = FixedAssetStatusEnum.FullyDepreciated;
    }

    public void MarkDisposed(DateTime disposalDate, Guid disposalJournalId)
    {
        Status = FixedAssetStatusEnum.Disposed;
        DisposalDate = disposalDate;
        DisposalJournalId = disposalJournalId;
    }
}
