/*
 * Exposes chart-of-accounts operations as an application service: each method asks AccountManager
 * for a FluentResults result and turns success or failure into a ResultDto, mapping entities
 * through ToAccountDto. GetOrCreateByIdentifierAsync chains the identifier lookup, an optional
 * parent lookup, CreateAsync and the private AddIdentifierAsync, so an unknown identifier ends as
 * a new account carrying it. DeleteAsync throws on failure instead, and the balance call passes
 * the manager's Result through unwrapped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Account;

public class AccountAppService : ApplicationService, IAccountAppService
{
    /// <summary>
    /// AccountManager is injected here, while GetOrCreateByIdentifierAsync and CreateAsync also
    /// resolve services lazily from LazyServiceProvider.
    /// </summary>
    private readonly AccountManager AccountManager;

    public AccountAppService(AccountManager accountManager)
    {
        AccountManager = accountManager;
    }

    public async Task<ResultDto<AccountDto>> GetAsync(Guid id)
    {
        var accountResult = await AccountManager.GetAsync(id);

        if (accountResult.IsFailed)
            return Result.Fail<AccountDto>(accountResult.Errors).ToResultDto();


        return Result.Ok(
                accountResult.Value.ToAccountDto()
            )
            .ToResultDto();
    }

    /// <summary>
    /// Any failed lookup is treated as not found and leads to creation. Example: identifier "X"
    /// alone gives a Debt, PrimaryAccount account with no parent whose names and code are all "X",
    /// and then stores "X" as its identifier.
    /// </summary>
    public async Task<ResultDto<AccountDto>> GetOrCreateByIdentifierAsync(string identifier, string? name = null,
        string? code = null, string? parentIdentifier = null)
    {
        var account = await LazyServiceProvider.LazyGetRequiredService<AccountManager>()
            .GetByIdentifierAsync(identifier);

        if (account.IsFailed)
        {
            AccountEntity? parentAccount = null;
            // A parent is looked up only when an identifier is given, and a failed parent lookup
            // ends the call with its errors before anything is created.
            if (!(string.IsNullOrWhiteSpace(parentIdentifier)))
            {
                var parentAccountResult = await LazyServiceProvider.LazyGetRequiredService<AccountManager>()
                    .GetParentAccountByIdentifierAsync(parentIdentifier);


                if (parentAccountResult.IsFailed)
                    return Result.Fail<AccountDto>(parentAccountResult.Errors).ToResultDto();

                parentAccount = parentAccountResult.Value;
            }

            // The new account inherits both types from its parent, falling back to Debt and
            // PrimaryAccount at the top level.
            var accountType = parentAccount?.AccountType ?? AccountTypeEnum.Debt;
            var defaultType = parentAccount?.DefaultType ?? AccountDefaultTypeEnum.PrimaryAccount;

            var createAccountInput = new CreateAccountDto
                ()
            {
                AccountType = accountType,
                DefaultType = defaultType,
                ArabicName = name ?? identifier,
                EnglishName = name ?? identifier,
                Code = code ?? identifier,
                ParentId = parentAccount?.Id
            };

            // A failed create is returned as it is, so its Value is read below only on success.
            var createdAccount = await this.CreateAsync(createAccountInput);

            if (createdAccount.IsFailed)
                return createdAccount;

            // The identifier is set in a second step, on the account re-read by its new Id.
            return await this.AddIdentifierAsync(createdAccount.Value.Id, identifier);
        }


        return Result.Ok(
                account.ValueOrDefault.ToAccountDto()
            )
            .ToResultDto();
    }


    public async Task<ResultDto<PagedResultDto<AccountDto>>> GetListAsync(AccountGetListDto input)
    {   
        var query = (await AccountManager.CreateFilteredQuery(input.ToAccountCreateFilteredQueryArgs()
        )).Value;
        
        // Counted before sorting and paging, so TotalCount covers every filtered row while Items
        // holds only the requested page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        query = query.ApplySorting(input.Sorting);
        query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);
        var entities = await AsyncExecuter.ToListAsync(query);
        
        var r = new PagedResultDto<AccountDto>
        {
            Items = entities.Select(x => x.ToAccountDto()).ToList(),
            TotalCount = totalCount
        };
        
        return Result.Ok(r).ToResultDto();
    }

    public async Task<ResultDto<AccountDto>> CreateAsync(CreateAccountDto input)
    {
        // Each new account takes its currency code, id and name from the first currency the
        // repository yields; with none, creation fails with the localized
        // ChartOfAccountsNoCurrency message.
        var currency = await LazyServiceProvider.LazyGetRequiredService<IRepository<CurrencyEntity, Guid>>()
            .FirstOrDefaultAsync();

        if (currency == null)
            return Result.Fail<AccountDto>(LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<GeneralLedgerResource>>()["ChartOfAccountsNoCurrency"]).ToResultDto();

        // The Id comes from GuidGenerator, not the input; Balance and currency are set only here,
        // since UpdateAccountArgs carries neither.
        var args = new CreateAccountArgs()
        {
            Id = GuidGenerator.Create(),
            Code = input.Code,
            ParentId = input.ParentId,
            ArabicName = input.ArabicName,
            EnglishName = input.EnglishName,
            DefaultType = input.DefaultType,
            AccountType = input.AccountType,
            Balance = input.Balance,
            CurrencyCode = currency.Code,
            CurrencyId = currency.Id,
            CurrencyName = currency.Name
        };

        var entity = AccountEntity.Create(
            args: args
        );

        var accountEntity = await AccountManager.CreateAsync(entity);

        if (accountEntity.IsFailed)
            return Result.Fail<AccountDto>(accountEntity.Errors).ToResultDto();


        return Result.Ok(
                accountEntity.ValueOrDefault.ToAccountDto()
            )
            .ToResultDto();
    }

    public async Task<ResultDto<AccountDto>> UpdateAsync(Guid id, UpdateAccountDto input)
    {
        var args = new UpdateAccountArgs
        {
            Code = input.Code,
            ParentId = input.ParentId,
            ArabicName = input.ArabicName,
            EnglishName = input.EnglishName,
            DefaultType = input.DefaultType,
            AccountType = input.AccountType
        };

        // The account must load before the manager applies the args; a missing id returns the
        // lookup's errors.
        var entity = await AccountManager.GetAsync(id);

        if (entity.IsFailed)
            return Result.Fail<AccountDto>(entity.Errors).ToResultDto();

        var accountEntity = await AccountManager.UpdateAsync(entity.Value, args);

        if (accountEntity.IsFailed)
            return Result.Fail<AccountDto>(accountEntity.Errors).ToResultDto();


        return Result.Ok(
                accountEntity.ValueOrDefault.ToAccountDto()
            )
            .ToResultDto();
    }

    public async Task DeleteAsync(Guid id)
    {
        var result = await AccountManager.DeleteAsync(id);

        // Only the first error's message reaches the caller, as an exception rather than a
        // ResultDto.
        if (result.IsFailed)
            throw new UserFriendlyException(result.Errors[0].Message);
    }

    public Task<Result<decimal>> GetAccountBalanceAsync(Guid id)
    {
        // Returns the manager's Result as it is, without converting it to a ResultDto.
        return AccountManager.GetAccountBalanceAsync(id);
    }

    /// <summary>
    /// Sets the identifier on the loaded entity and saves it through UpdateAsync with empty
    /// UpdateAccountArgs; the DTO returned is mapped from that same loaded entity.
    /// </summary>
    private async Task<ResultDto<AccountDto>> AddIdentifierAsync(Guid accountId,string identifier)
    {
        var account = await this.AccountManager.GetAsync(accountId);

        if (account.IsFailed)
            return Result.Fail<AccountDto>(account.Errors).ToResultDto();

        account.Value.UpdateIdentifier(identifier);

        var updated = await this.AccountManager.UpdateAsync(account.ValueOrDefault, new UpdateAccountArgs());

        if (updated.IsFailed)
            return Result.Fail<AccountDto>(updated.Errors).ToResultDto();

        return Result.Ok(
                account.ValueOrDefault.ToAccountDto()
            )
            .ToResultDto();
    }
}
