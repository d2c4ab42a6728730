/*
 * A write-once record of one month's depreciation: Create copies every field from its arguments,
 * and no method changes them afterwards.
 */
using RenneVel.GeneralLedger.Args.FixedAssets;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>One month of an asset's depreciation and the expense leg of the journal pair that posted it.</summary>
public class FixedAssetDepreciationEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid FixedAssetId { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }
    public DateTime PeriodDate { get; private set; }
    public decimal Amount { get; private set; }
    /// <summary>
    /// Both are optional, so a row can exist with no journal and no posting date.
    /// </summary>
    public Guid? JournalId { get; private set; }
    public DateTime? PostedDate { get; private set; }

    protected FixedAssetDepreciationEntity()
    {
    }

    /// <summary>
    /// Create is the only public way to build one, since the constructor is protected.
    /// </summary>
    public static FixedAssetDepreciationEntity Create(CreateFixedAssetDepreciationArgs args) => new()
    {
        Id = args.Id,
        FixedAssetId = args.FixedAssetId,
        Year = args.Year,
        Month = args.Month,
        PeriodDate = args.PeriodDate,
        Amount = args.Amount,
        JournalId = args.JournalId,
        PostedDate = args.PostedDate
    };
}
