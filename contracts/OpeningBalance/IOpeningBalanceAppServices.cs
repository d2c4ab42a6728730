/*
 * Service contracts for opening balances. IOpeningBalanceAppService posts a set of balance lines
 * directly and parses an uploaded file into such lines. IOpeningBalanceBatchAppService runs
 * batches instead: three create methods, one per batch kind, then approve, post, reverse and
 * discard by id, plus lookups for role accounts and patient totals.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenneVel.GeneralLedger.OpeningBalance;

public interface IOpeningBalanceAppService : IApplicationService
{
    Task<ResultDto<OpeningBalancePostedDto>> PostAsync(PostOpeningBalanceDto input);

    Task<ResultDto<List<OpeningBalanceLineDto>>> ParseFileAsync(IRemoteStreamContent? file);
}

public interface IOpeningBalanceBatchAppService : IApplicationService
{
    Task<ResultDto<OpeningBalanceBatchDetailDto>> GetAsync(Guid id);

    Task<ResultDto<PagedResultDto<OpeningBalanceBatchDto>>> GetListAsync(OpeningBalanceBatchGetListDto input);

    Task<ResultDto<List<OpeningBalanceRoleAccountDto>>> GetRoleAccountsAsync();

    Task<ResultDto<PatientSubtreeTotalsDto>> GetPatientTotalsAsync(DateTime cutoffDate);

    Task<ResultDto<OpeningBalanceBatchDetailDto>> CreateCutoverZeroAsync(CreateCutoverZeroBatchDto input);

    /// <summary>
    /// The workbook comes as a nullable stream, with the form fields in a separate DTO.
    /// </summary>
    Task<ResultDto<OpeningBalanceBatchDetailDto>> CreateTrialBalanceAsync(IRemoteStreamContent? file, CreateTrialBalanceBatchDto input);

    Task<ResultDto<OpeningBalanceBatchDetailDto>> CreatePatientReconciliationAsync(CreatePatientReconciliationBatchDto input);

    Task<ResultDto<OpeningBalanceBatchDto>> ApproveAsync(Guid id);

    Task<ResultDto<OpeningBalanceBatchDto>> PostAsync(Guid id);

    Task<ResultDto<OpeningBalanceBatchDto>> ReverseAsync(Guid id, ReverseOpeningBalanceBatchDto input);

    Task<ResultDto> DiscardAsync(Guid id);
}
