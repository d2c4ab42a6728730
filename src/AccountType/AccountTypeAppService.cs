/*
 * Exposes account types over the application layer by delegating to IAccountTypeManager,
 * unwrapping the Result it returns, and mapping entities to DTOs through AccountTypeMapper. The
 * listing and select-list methods take the manager's queryable and run it through ABP's
 * AsyncExecuter or EF Core. CreateAsync assigns the integer id itself, one above the highest
 * existing id, before handing the entity to the manager. Every method except DeleteAsync wraps its
 * outcome in a ResultDto.
 */
using RenneVel.GeneralLedger.PagedResultToSelect2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using RenneVel.GeneralLedger.AccountType;
using RenneVel.GeneralLedger.Permissions;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using FluentResults;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;


namespace RenneVel.GeneralLedger.AccountType
{
    public class AccountTypeAppService : ApplicationService, IAccountTypeAppService
    {
        private readonly IAccountTypeManager Manager;
        public AccountTypeAppService(IAccountTypeManager manager)
        {
            Manager = manager;
        }
        public async Task<ResultDto<AccountTypeDto>> GetAsync(int id)
        {
            // The manager's value is mapped directly; its success flag is not read here.
            var result = await Manager.GetAsync(id);
            return Result.Ok(AccountTypeMapper.ToAccountTypeDto(result.Value)).ToResultDto();
        }

        public async Task<ResultDto<PagedResultDto<AccountTypeDto>>> GetListAsync(AccountTypeGetListDto input)
        {
            var filteredQueryResult = await Manager.CreateFilteredQuery(input.Name);
            var filteredQuery = filteredQueryResult.Value;
            // The count runs before sorting and paging, so TotalCount is the whole filtered set
            // while Items is one page.
            var totalCount = await AsyncExecuter.CountAsync(filteredQuery);
            filteredQuery = filteredQuery.ApplySorting(input.Sorting);
            filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);
            var entities = await AsyncExecuter.ToListAsync(filteredQuery);
            var entityDtos = new PagedResultDto<AccountTypeDto>
            {
                Items = entities.Select(x => x.ToAccountTypeDto()).ToList(),
                TotalCount = totalCount
            };
            return Result.Ok(entityDtos).ToResultDto();
        }

        public async Task<ResultDto<AccountTypeDto>> CreateAsync(CreateUpdateAccountTypeDto input)
        {

            // On an empty table FirstOrDefaultAsync yields 0, so the first type gets id 1. With
            // ids 1, 2 and 5 the next id is 6, because gaps are not reused.
            var lastId = await (await Manager.GetQueryableAsync()).Value.OrderByDescending(e => e.Id).Select(e => e.Id).FirstOrDefaultAsync();

            var nextId = lastId + 1;

            var accountTypeEntity = AccountTypeEnumEntity.Create(nextId, input.Name);
            var entity = await Manager.CreateAsync(accountTypeEntity);
            // The manager's errors are passed on unchanged, and no DTO is built.
            if (entity.IsFailed)
                return Result.Fail<AccountTypeDto>(entity.Errors).ToResultDto();

            return Result.Ok(entity.ValueOrDefault.ToAccountTypeDto()).ToResultDto();
        }
        public async Task DeleteAsync(int id)
            => await Manager.DeleteAsync(id);

        public async Task<ResultDto<List<Select2Dto<int>>>> GetAccountTypesSelectTwoListAsync()
        { 
            var queryResult = await Manager.GetQueryableAsync();
            var query = queryResult.Value;

            // Every account type is projected without filtering or paging, with the id as the
            // value and Name as the display text.
            var list = await query
                .Select(c => new Select2Dto<int>(c.Id)
                {
                    Text = c.Name
                })
                .ToListAsync();

            return Result.Ok(list).ToResultDto();
        }

    }
}
