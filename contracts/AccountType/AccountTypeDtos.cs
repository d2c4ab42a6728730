/*
 * Defines account types keyed by integer, with a paged and sorted name filter, a create input and
 * a Select2 list for pickers.
 */
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.PagedResultToSelect2;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.AccountType;

public class AccountTypeDto : EntityDto<int>
{
    /// <summary>
    /// Declaring this constructor removes the implicit parameterless one, so every instance is
    /// built with both an id and a name.
    /// </summary>
    public AccountTypeDto(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Name { get; set; }
}

public class AccountTypeGetListDto : PagedAndSortedResultRequestDto
{
    public string? Name { get; set; }
}

public class CreateUpdateAccountTypeDto
{
    public string Name { get; set; } = string.Empty;
}

public interface IAccountTypeAppService : IApplicationService
{
    Task<ResultDto<AccountTypeDto>> GetAsync(int id);

    Task<ResultDto<PagedResultDto<AccountTypeDto>>> GetListAsync(AccountTypeGetListDto input);

    Task<ResultDto<AccountTypeDto>> CreateAsync(CreateUpdateAccountTypeDto input);

    Task DeleteAsync(int id);

    Task<ResultDto<List<Select2Dto<int>>>> GetAccountTypesSelectTwoListAsync();
}
