using RenneVel.GeneralLedger.Args.FixedAssets;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// A kind of fixed asset with its default useful life. Its accounts, where set, take the asset,
/// accumulated-depreciation and expense legs; unset, those legs go to the role roots.
/// </summary>
public class FixedAssetCategoryEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public int DefaultUsefulLifeMonths { get; private set; }
    public Guid? AssetAccountId { get; private set; }
    public Guid? AccumulatedDepreciationAccountId { get; private set; }
    public Guid? DepreciationExpenseAccountId { get; private set; }

    protected FixedAssetCategoryEntity()
    {
    }

    public static FixedAssetCategoryEntity Create(CreateFixedAssetCategoryArgs args) => new()
    {
        Id = args.Id,
        Name = args.Name,
        DefaultUsefulLifeMonths = args.DefaultUsefulLifeMonths
    };

    public void Update(UpdateFixedAssetCategoryArgs args)
    {
        Name = args.Name;
        DefaultUsefulLifeMonths = args.DefaultUsefulLifeMonths;
    }
}
