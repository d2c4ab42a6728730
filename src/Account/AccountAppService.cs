/*
 * Exposes account read, list, create, update and delete operations over AccountManager, turning
 * each FluentResults outcome into a ResultDto for callers. GetOrCreateByIdentifierAsync tries
 * three things in turn: an active account with the identifier, then restoring a soft-deleted one,
 * then creating a new account under an optional parent and stamping the identifier on it in a
 * second update. Both create paths go through the private CreateAsync overload, which takes the
 * account's currency from the currency repository and passes the sub-ledger-leaf flag on to
 * AccountManager. Failures come back as failed ResultDtos carrying the manager's errors, except in
 * DeleteAsync, which throws.
 */
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Application;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace RenneVel.GeneralLedger.Account;

public class AccountAppService : ApplicationService, IAccountAppService
{
    private readonly AccountManager AccountManager;

    public AccountAppService(AccountManager accountManager)
    {
        AccountManager = accountManager;
    }

    public async Task<ResultDto<AccountDto>> GetAsync(Guid id)
    {
        // The manager's errors are copied unchanged into the failed DTO, and a success is mapped
        // through ToAccountDto.
        var accountResult = await AccountManager.GetAsync(id);
        if (accountResult.IsFailed)
            return Result.Fail<AccountDto>(accountResult.Errors).ToResultDto();

        return Result.Ok(accountResult.Value.ToAccountDto()).ToResultDto();
    }

    /// <summary>
    /// Resolves an account by its stable identifier (e.g., "doctor_fees").
    /// Creates the account as a child of the given parent identifier if it doesn't exist.
    /// The account code defaults to the identifier when not explicitly provided.
    /// If the account was previously soft-deleted, it is restored automatically.
    /// </summary>
    public async Task<ResultDto<AccountDto>> GetOrCreateByIdentifierAsync(
        string identifier,
        string? name = null,
        string? code = null,
        string? parentIdentifier = null)
    {
        // Any failed lookup here, not only a missing account, sends control into the
        // restore-then-create path below.
        var getResult = await LazyServiceProvider
            .LazyGetRequiredService<AccountManager>()
            .GetByIdentifierAsync(identifier);

        if (getResult.IsFailed)
        {
            // Account not found as active — check if it was soft-deleted and can be restored.
            var restoreResult = await AccountManager.RestoreDeletedByIdentifierAsync(identifier);
            // A restored account is returned as stored, so the name, code and parentIdentifier
            // arguments are ignored on this path.
            if (restoreResult.IsSuccess)
                return Result.Ok(restoreResult.Value.ToAccountDto()).ToResultDto();

            AccountEntity? parentAccount = null;

            // A parent is looked up only for a non-blank parentIdentifier. If that lookup fails,
            // the method returns its errors and no account is created.
            if (!string.IsNullOrWhiteSpace(parentIdentifier))
            {
                var parentResult = await LazyServiceProvider
                    .LazyGetRequiredService<AccountManager>()
                    .GetParentAccountByIdentifierAsync(parentIdentifier);

                if (parentResult.IsFailed)
                    return Result.Fail<AccountDto>(parentResult.Errors).ToResultDto();

                parentAccount = parentResult.Value;
            }

            // A new account copies the parent's type and nature, or falls back to Asset and Debit.
            // For example, identifier "doctor_fees" with no other arguments gives Asset, Debit,
            // both names and the code set to "doctor_fees", ParentId null, and no sub-ledger-leaf
            // flag.
            var accountType = parentAccount?.AccountType ?? AccountTypeEnum.Asset;
            var defaultType = parentAccount?.DefaultType ?? AccountDefaultTypeEnum.Debit;
            // A new account created directly under a sub-ledger parent is its own running ledger
            // leaf — allowed, flagged structurally (not deliberate user/UI work).
            var isSubLedgerLeaf = parentAccount != null
                && AccountRoleCatalog.Find(parentIdentifier!)?.IsSubLedgerParent == true;
            var createInput = new CreateAccountDto
            {
                AccountType = accountType,
                DefaultType = defaultType,
                ArabicName = name ?? identifier,
                EnglishName = name ?? identifier,
                Code = code ?? identifier,
                ParentId = parentAccount?.Id
            };

            // This calls the private overload so that isSubLedgerLeaf reaches
            // AccountManager.CreateAsync. A failed create result is returned as is.
            var createdAccount = await CreateAsync(createInput, isSubLedgerLeaf);

            if (!createdAccount.IsSuccess)
                return createdAccount;

            // The identifier is attached through a separate reload and update of the newly created
            // account, and the DTO returned from that step is the method's result.
            return await AddIdentifierAsync(createdAccount.Value.Id, identifier);
        }

        return getResult.IsFailed
            ? Result.Fail<AccountDto>("Account not found and not created").ToResultDto()
            : Result.Ok(getResult.ValueOrDefault.ToAccountDto()).ToResultDto();
    }

    public async Task<ResultDto<PagedResultDto<AccountDto>>> GetListAsync(AccountGetListDto input)
    {
        // The filter comes from the list DTO through AccountMapper.
        var result = await AccountManager.CreateFilteredQuery(input.ToAccountCreateFilteredQueryArgs());
        var filteredQuery = result.Value;

        // The count is taken before sorting and paging, so TotalCount covers every filtered row.
        // For example, 57 matches with MaxResultCount 10 give 10 Items and a TotalCount of 57.
        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

        filteredQuery = filteredQuery.ApplySorting(input.Sorting);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        return Result.Ok(new PagedResultDto<AccountDto>()
        {
            Items = entities.Select(x => x.ToAccountDto()).ToList(),
            TotalCount = totalCount,
        }).ToResultDto();
    }

    // Creates a custom account through the UI/API. Custom accounts are user-intended, so the
    // sub-ledger-leaf flag is false here — only the identifier auto-resolve path
    // (GetOrCreateByIdentifierAsync) creates structural leaves.
    public async Task<ResultDto<AccountDto>> CreateAsync(CreateAccountDto input)
    {
        return await CreateAsync(input, allowSubLedgerLeaf: false);
    }

    private async Task<ResultDto<AccountDto>> CreateAsync(CreateAccountDto input, bool allowSubLedgerLeaf)
    {
        // The account takes whichever currency the repository returns first. With no currency at
        // all, a localized failure is returned before any entity is built.
        var currency = await LazyServiceProvider.LazyGetRequiredService<IRepository<CurrencyEntity, Guid>>().FirstOrDefaultAsync();
        if (currency is null)
            return Result.Fail<AccountDto>(LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<GeneralLedgerResource>>()["ChartOfAccountsNoCurrency"]).ToResultDto();

        // The account Id is generated here, not supplied by the caller. The starting balance comes
        // from the input.
        var args = new Args.Account.CreateAccountArgs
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

        var entity = AccountEntity.Create(args);
        // The flag decides whether AccountManager may accept the account as a sub-ledger leaf. It
        // is false for the public CreateAsync and is computed in GetOrCreateByIdentifierAsync.
        var accountResult = await AccountManager.CreateAsync(entity, allowSubLedgerLeaf);

        if (accountResult.IsFailed)
            return Result.Fail<AccountDto>(accountResult.Errors).ToResultDto();

        return Result.Ok(accountResult.ValueOrDefault.ToAccountDto()).ToResultDto();
    }

    public async Task<ResultDto<AccountDto>> UpdateAsync(Guid id, UpdateAccountDto input)
    {
        var args = new Args.Account.UpdateAccountArgs
        {
            Code = input.Code,
            ParentId = input.ParentId,
            ArabicName = input.ArabicName,
            EnglishName = input.EnglishName,
            DefaultType = input.DefaultType,
            AccountType = input.AccountType
        };

        // The existing entity must load before the update is attempted. Errors from either the
        // load or the update are forwarded unchanged.
        var existingResult = await AccountManager.GetAsync(id);
        if (existingResult.IsFailed)
            return Result.Fail<AccountDto>(existingResult.Errors).ToResultDto();

        var accountResult = await AccountManager.UpdateAsync(existingResult.Value, args);
        if (accountResult.IsFailed)
            return Result.Fail<AccountDto>(accountResult.Errors).ToResultDto();

        return Result.Ok(accountResult.ValueOrDefault.ToAccountDto()).ToResultDto();
    }

    public async Task DeleteAsync(Guid id)
    {
        var result = await AccountManager.DeleteAsync(id);
        if (result.IsFailed)
        {
            // Only the first error's message reaches the user, and it arrives as an exception
            // rather than as a failed result.
            throw new UserFriendlyException(result.Errors[0].Message);
        }
    }

    public async Task<Result<decimal>> GetAccountBalanceAsync(Guid id)
    {
        // This returns the manager's raw Result<decimal> rather than a ResultDto.
        return await AccountManager.GetAccountBalanceAsync(id);
    }

    private async Task<ResultDto<AccountDto>> AddIdentifierAsync(Guid accountId, string identifier)
    {
        var accountResult = await AccountManager.GetAsync (accountId);
        if (accountResult.IsFailed)
            return Result.Fail<AccountDto>(accountResult.Errors).ToResultDto();

        // The identifier is set on the loaded entity, and UpdateAsync then receives that same
        // instance with a default-constructed args object. The DTO is mapped from the loaded
        // instance, not from updatedResult.
        accountResult.Value.UpdateIdentifier(identifier);

        var updatedResult = await AccountManager.UpdateAsync(accountResult.ValueOrDefault, new Args.Account.UpdateAccountArgs());
        if (updatedResult.IsFailed)
            return Result.Fail<AccountDto>(updatedResult.Errors).ToResultDto();

        return Result.Ok(accountResult.ValueOrDefault.ToAccountDto()).ToResultDto();
    }
}
