/*
 * Declares the service contracts for accounts. One handles plain account CRUD, lookup by
 * identifier and balance, and the other edits the chart as a tree of nodes. Most results are
 * wrapped in ResultDto.
 */
using FluentResults;
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Reporting;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Account;

public interface IAccountAppService : IApplicationService
{
    Task<ResultDto<AccountDto>> GetAsync(Guid id);

    /// <summary>
    /// Name, code and parent identifier default to null, so a caller can pass only the identifier.
    /// </summary>
    Task<ResultDto<AccountDto>> GetOrCreateByIdentifierAsync(string identifier, string? name = null,
        string? code = null, string? parentIdentifier = null);

    Task<ResultDto<PagedResultDto<AccountDto>>> GetListAsync(AccountGetListDto input);

    Task<ResultDto<AccountDto>> CreateAsync(CreateAccountDto input);

    Task<ResultDto<AccountDto>> UpdateAsync(Guid id, UpdateAccountDto input);

    Task DeleteAsync(Guid id);

    /// <summary>
    /// Returns a FluentResults Result rather than the ResultDto the other lookups use.
    /// </summary>
    Task<Result<decimal>> GetAccountBalanceAsync(Guid id);
}

public interface IAccountHierarchyAppService : IApplicationService
{
    Task<ResultDto<AccountTreeDto>> GetTreeAsync();

    Task<ResultDto<AccountDto>> CreateNodeAsync(CreateAccountNodeInput input);

    Task<ResultDto<AccountDto>> UpdateNodeAsync(Guid id, UpdateAccountNodeInput input);

    Task<ResultDto> DeleteNodeAsync(Guid id);
}
