/*
 * Service contracts for fixed assets: asset upkeep and disposal, category upkeep with delete,
 * depreciation listing and runs, and spreadsheet import with validation, template and export
 * downloads. Most methods wrap their output in ResultDto. RunDueForAssetAsync instead returns a
 * FluentResults Result, and the two downloads return IRemoteStreamContent with no wrapper.
 */
using FluentResults;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenneVel.GeneralLedger.FixedAssets;

public interface IFixedAssetAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<FixedAssetDto>>> GetListAsync(FixedAssetGetListDto input);

    Task<ResultDto<FixedAssetDto>> GetAsync(Guid id);

    Task<ResultDto<FixedAssetDto>> CreateAsync(CreateFixedAssetDto input);

    Task<ResultDto<FixedAssetDto>> UpdateAsync(Guid id, UpdateFixedAssetDto input);

    Task<ResultDto<FixedAssetDto>> DisposeAsync(Guid id, DisposeFixedAssetDto input);
}

public interface IFixedAssetCategoryAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<FixedAssetCategoryDto>>> GetListAsync(FixedAssetCategoryGetListDto input);

    Task<ResultDto<FixedAssetCategoryDto>> GetAsync(Guid id);

    Task<ResultDto<FixedAssetCategoryDto>> CreateAsync(CreateFixedAssetCategoryDto input);

    Task<ResultDto<FixedAssetCategoryDto>> UpdateAsync(Guid id, UpdateFixedAssetCategoryDto input);

    Task<ResultDto> DeleteAsync(Guid id);
}

public interface IFixedAssetDepreciationAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<FixedAssetDepreciationDto>>> GetListAsync(FixedAssetDepreciationGetListDto input);

    /// <summary>
    /// asOf may be omitted, in which case null is passed; the outcome comes back as a
    /// RunDepreciationResultDto inside a ResultDto.
    /// </summary>
    Task<ResultDto<RunDepreciationResultDto>> RunDueDepreciationAsync(DateTime? asOf = null);

    Task<Result> RunDueForAssetAsync(Guid fixedAssetId, DateTime asOf);
}

public interface IFixedAssetImportAppService : IApplicationService
{
    /// <summary>
    /// ValidateAsync and ImportAsync take the same uploaded file and return the same report type,
    /// so one report shape serves both the check and the import.
    /// </summary>
    Task<ResultDto<FixedAssetImportReportDto>> ValidateAsync(IRemoteStreamContent file);

    Task<ResultDto<FixedAssetImportReportDto>> ImportAsync(IRemoteStreamContent file);

    Task<IRemoteStreamContent> DownloadTemplateAsync();

    Task<IRemoteStreamContent> DownloadExportAsync();
}
