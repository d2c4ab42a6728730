/*
 * Extension methods that copy fields between the category entity, its DTO and the update
 * arguments, with no checks or conversions of their own.
 */
using RenneVel.GeneralLedger.Args.FixedAssets;

namespace RenneVel.GeneralLedger.FixedAssets;

public static class FixedAssetCategoryMapper
{
    public static FixedAssetCategoryDto ToFixedAssetCategoryDto(this FixedAssetCategoryEntity source)
    {
        return new FixedAssetCategoryDto
        {
            Id = source.Id,
            Name = source.Name,
            DefaultUsefulLifeMonths = source.DefaultUsefulLifeMonths
        };
    }

    /// <summary>
    /// Carries no id, since UpdateAsync applies these arguments to an entity it has already loaded
    /// by id.
    /// </summary>
    public static UpdateFixedAssetCategoryArgs ToUpdateFixedAssetCategoryArgs(this UpdateFixedAssetCategoryDto source)
    {
        return new UpdateFixedAssetCategoryArgs
        {
            Name = source.Name,
            DefaultUsefulLifeMonths = source.DefaultUsefulLifeMonths
        };
    }
}
