/*
 * Extension methods copy fixed asset and depreciation entities into DTOs field by field; nothing
 * is computed, so NetBookValue and AccumulatedDepreciation are taken as stored on the entity.
 */
namespace RenneVel.GeneralLedger.FixedAssets;

public static class FixedAssetMapper
{
	/// <summary>
	/// The entity does not supply categoryName; callers pass it, and when they omit it the DTO's
	/// CategoryName stays null.
	/// </summary>
	public static FixedAssetDto ToFixedAssetDto(this FixedAssetEntity source, string? categoryName = null)
	{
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
			DisposalDate = source.DisposalDate,
			DisposalJournalId = source.DisposalJournalId
		};
	}

	/// <summary>
	/// Each depreciation entity maps to one DTO, keeping Year, Month and PeriodDate as separate
	/// copied values.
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
