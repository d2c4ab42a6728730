/*
 * Lists, reads, creates, updates and deletes fixed asset categories, each method behind its own
 * permission. Every method returns a ResultDto built from a FluentResults result, so a missing
 * category or a blocked delete comes back as a failure carrying a localized message instead of an
 * exception. Writes pass autoSave: true, so each change is saved before the DTO is returned.
 * Delete also reads fixed assets, because a category that any asset still points to cannot be
 * removed.
 */
using RenneVel.GeneralLedger.Args.FixedAssets;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// The category repository serves every method; the fixed asset repository is used only by the
/// in-use check in DeleteAsync.
/// </summary>
public class FixedAssetCategoryAppService(
    IRepository<FixedAssetCategoryEntity, Guid> categoryRepository
    , IRepository<FixedAssetEntity, Guid> fixedAssetRepository
    , IStringLocalizer<GeneralLedgerResource> localizer
    ) : GeneralLedgerAppService, IFixedAssetCategoryAppService
{
    #region Public Methods
    [Authorize("GeneralLedger.FixedAssetCategories")]
    public async Task<ResultDto<PagedResultDto<FixedAssetCategoryDto>>> GetListAsync(FixedAssetCategoryGetListDto input)
    {
        // Trims and lowercases both sides, so a search of " veh " matches "Vehicles"; a null or
        // whitespace-only Name skips the filter and every category is returned.
        var query = (await categoryRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Name), x => x.Name.Trim().ToLower().Contains(input.Name.Trim().ToLower()));

        // Counted before sorting and paging, so TotalCount covers every matching row while Items
        // holds only the current page.
        var count = await AsyncExecuter.CountAsync(query);

        // Falls back to ordering by Name when Sorting is null or empty; any other value is passed
        // through as given.
        query = query.ApplySorting(string.IsNullOrEmpty(input.Sorting)
            ? nameof(FixedAssetCategoryEntity.Name)
            : input.Sorting);
        // With SkipCount 20 and MaxResultCount 10 this yields the 21st to 30th rows of the sorted
        // query.
        query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(query);
        return Result.Ok(new PagedResultDto<FixedAssetCategoryDto>()
        {
            Items = entities.Select(x => x.ToFixedAssetCategoryDto()).ToList(),
            TotalCount = count
        }).ToResultDto();
    }
    [Authorize("GeneralLedger.FixedAssetCategories")]
    public async Task<ResultDto<FixedAssetCategoryDto>> GetAsync(Guid id)
    {
        var entity = await categoryRepository.FirstOrDefaultAsync(x => x.Id == id);
        // A missing id becomes a failed result with the FixedAssetCategoryNotFound message rather
        // than an exception.
        if (entity == null) return Result.Fail<FixedAssetCategoryDto>(localizer["FixedAssetCategoryNotFound"])
                                       .ToResultDto();

        return Result.Ok(entity.ToFixedAssetCategoryDto())
                     .ToResultDto();
    }
    [Authorize("GeneralLedger.FixedAssetCategories.Create")]
    public async Task<ResultDto<FixedAssetCategoryDto>> CreateAsync(CreateFixedAssetCategoryDto input)
    {
        // The id is generated here, before the insert, so the returned DTO already carries it.
        var entity = FixedAssetCategoryEntity.Create(new CreateFixedAssetCategoryArgs
        {
            Id = GuidGenerator.Create(),
            Name = input.Name,
            DefaultUsefulLifeMonths = input.DefaultUsefulLifeMonths
        });

        await categoryRepository.InsertAsync(entity, autoSave: true);

        return Result.Ok(entity.ToFixedAssetCategoryDto())
                     .ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssetCategories.Edit")]
    public async Task<ResultDto<FixedAssetCategoryDto>> UpdateAsync(Guid id, UpdateFixedAssetCategoryDto input)
    {
        var entity = await categoryRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null) return Result.Fail<FixedAssetCategoryDto>(localizer["FixedAssetCategoryNotFound"])
                                       .ToResultDto();

        // The id comes from the route argument, not the DTO; only Name and DefaultUsefulLifeMonths
        // are handed to the entity.
        entity.Update(input.ToUpdateFixedAssetCategoryArgs());

        await categoryRepository.UpdateAsync(entity, autoSave: true);

        return Result.Ok(entity.ToFixedAssetCategoryDto())
                     .ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssetCategories.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        var entity = await categoryRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null) return Result.Fail(localizer["FixedAssetCategoryNotFound"])
                                       .ToResultDto();

        // Deletion is refused while any fixed asset has this CategoryId, which keeps assets from
        // pointing to a category that no longer exists.
        var isInUse = await fixedAssetRepository.AnyAsync(x => x.CategoryId == id);
        if (isInUse) return Result.Fail(localizer["FixedAssetCategoryInUse"])
                                       .ToResultDto();

        await categoryRepository.DeleteAsync(entity, autoSave: true);

        return Result.Ok().ToResultDto();
    }
    #endregion
}
