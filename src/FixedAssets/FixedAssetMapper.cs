/*
 * Extension methods that copy fixed-asset and depreciation entities field for field into their
 * transfer objects, with no computation or lookups. The asset's category name is not taken from
 * the entity, so the caller must resolve it and pass it in.
 */
namespace RenneVel.GeneralLedger.FixedAssets
{
    public static class FixedAssetMapper
    {
        /// <summary>
        /// categoryName defaults to null, so callers that do not resolve the category get a DTO
        /// whose CategoryName is empty while CategoryId is still filled.
        /// </summary>
        public static FixedAssetDto ToFixedAssetDto(this FixedAssetEntity source, string? categoryName = null)
        {
            // AccumulatedDepreciation and NetBookValue are copied as stored on the entity, not
            // recomputed from Cost or the depreciation records.
            return new FixedAssetDto
            {
                Id = source.Id,
                Code = source.Code,
                Name = source.Name,
                Description = source.Description,
                CategoryId = source.CategoryId,
                CategoryName = categoryName,
                Cost = source.Cost,
                SalvageValue = source.SalvageValue,
                AcquisitionDate = source.AcquisitionDate,
                UsefulLifeMonths = source.UsefulLifeMonths,
                DepreciationMethod = source.DepreciationMethod,
                Status = source.Status,
                AccumulatedDepreciation = source.AccumulatedDepreciation,
                NetBookValue = source.NetBookValue,
                AcquisitionJournalId = source.AcquisitionJournalId,
                IsTakeOn = source.IsTakeOn,
                OpeningAccumulatedDepreciation = source.OpeningAccumulatedDepreciation,
                DepreciatedThroughDate = source.DepreciatedThroughDate,
                DisposalDate = source.DisposalDate,
                DisposalJournalId = source.DisposalJournalId,
                AnnualRatePercent = source.AnnualRatePercent,
                DepreciationStartDate = source.DepreciationStartDate,
                BranchId = source.BranchId
            };
        }

        /// <summary>
        /// Maps one per-period depreciation record; JournalId and PostedDate are copied as they
        /// are, so they stay null for records the entity has not posted.
        /// </summary>
        public static FixedAssetDepreciationDto ToFixedAssetDepreciationDto(this FixedAssetDepreciationEntity source)
        {
            return new FixedAssetDepreciationDto
            {
                Id = source.Id,
                FixedAssetId = source.FixedAssetId,
                Year = source.Year,
                Month = source.Month,
                PeriodDate = source.PeriodDate,
                Amount = source.Amount,
                JournalId = source.JournalId,
                PostedDate = source.PostedDate
            };
        }
    }
}
