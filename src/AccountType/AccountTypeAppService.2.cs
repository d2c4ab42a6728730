/*
 * Serves account types through IAccountTypeManager: reads map AccountTypeEnumEntity to
 * AccountTypeDto, the list is filtered by name and then counted, sorted and paged, and a second
 * listing projects every type into id and text pairs for a Select2 dropdown. Types use int ids
 * that the service assigns itself on creation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.PagedResultToSelect2;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.AccountType;

public class AccountTypeAppService : ApplicationService, IAccountTypeAppService
{
    private readonly IAccountTypeManager Manager;

    public AccountTypeAppService(IAccountTypeManager manager)
    {
        Manager = manager;
    }

    public async Task<ResultDto<AccountTypeDto>> GetAsync(int id)
    {
        return Result.Ok(
            (await Manager.GetAsync(id)).Value.ToAccountTypeDto()
        )
        .ToResultDto();
    }

    public async Task<ResultDto<PagedResultDto<AccountTypeDto>>> GetListAsync(AccountTypeGetListDto input)
    {   
        var query = (await Manager.CreateFilteredQuery(input.Name)).Value;
        
        // The count is taken before sorting and paging, so TotalCount covers all name matches
        // rather than one page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        query = query.ApplySorting(input.Sorting);
        query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);
        var entities = await AsyncExecuter.ToListAsync(query);
        
        var r = new PagedResultDto<AccountTypeDto>
        {
            Items = entities.Select(x => x.ToAccountTypeDto()).ToList(),
            TotalCount = totalCount
        };
        
        return Result.Ok(r).ToResultDto();
    }
    
    public async Task<ResultDto<List<Select2Dto<int>>>> GetAccountTypesSelectTwoListAsync()
    {
        var query = (await Manager.GetQueryableAsync()).Value;
        
        // Each type becomes a Select2Dto keyed by its Id with its Name as the display text,
        // gathered with EF Core's ToListAsync.
        var answer = await query.Select(x => new Select2Dto<int>(x.Id) { Text = x.Name }).ToListAsync();
        
        return Result.Ok(answer).ToResultDto();
    }
    
    public async Task<ResultDto<AccountTypeDto>> CreateAsync(CreateUpdateAccountTypeDto input)
    {
        var lastId = await (await Manager.GetQueryableAsync()).Value
            .OrderByDescending(e => e.Id)
            .Select(e => e.Id)
            .FirstOrDefaultAsync();

        // The next id is one past the highest existing id; on an empty table FirstOrDefaultAsync
        // yields 0, so the first type gets 1, and with 7 as the highest the new one gets 8.
        var nextId = lastId + 1;
        
        var accountTypeEntity = AccountTypeEnumEntity.Create(
            id: nextId,
            name: input.Name
        );

        var entity = await Manager.CreateAsync(accountTypeEntity);

        if (entity.IsFailed)
            return Result.Fail<AccountTypeDto>(entity.Errors).ToResultDto();
        
        return Result.Ok(entity.ValueOrDefault.ToAccountTypeDto()).ToResultDto();
    }
    
    public async Task DeleteAsync(int id)
    {
        await Manager.DeleteAsync(id);
    }
}
