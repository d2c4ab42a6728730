/*
 * Lists, views, creates and edits receipt accounts, each tied to a ledger account. It uses two
 * repositories: one for receipt accounts, and one for ledger accounts that supplies both the
 * postable-account filter and the names shown in results. Create and update run their checks in a
 * fixed order and return the first failure as a localized message inside a result object instead
 * of throwing. Every returned DTO passes through one mapping helper that looks up ledger account
 * names in a single batch.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.ReceiptAccount;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.PaymentInstrument;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.ReceiptAccount;

/// <summary>
/// The class-level attribute requires an authenticated caller for every method, and the per-method
/// attributes add specific permission policies on top.
/// </summary>
[Authorize]
public class ReceiptAccountAppService : GeneralLedgerAppService, IReceiptAccountAppService
{
    private readonly IRepository<ReceiptAccountEntity, Guid> _repository;
    private readonly IRepository<AccountEntity, Guid> _accountRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

    public ReceiptAccountAppService(
        IRepository<ReceiptAccountEntity, Guid> repository,
        IRepository<AccountEntity, Guid> accountRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        _repository = repository;
        _accountRepository = accountRepository;
        _localizer = localizer;
    }

    [Authorize("GeneralLedger.ReceiptAccounts")]
    public async Task<ResultDto<PagedResultDto<ReceiptAccountDto>>> GetListAsync(ReceiptAccountGetListDto input)
    {
        // Filters are composed onto the query before anything runs, so the count and the page both
        // see the same criteria.
        var query = await _repository.GetQueryableAsync();

        // The name filter is a substring match and is skipped for null or whitespace input.
        if (!string.IsNullOrWhiteSpace(input.DisplayName))
            query = query.Where(x => x.DisplayName.Contains(input.DisplayName));

        if (input.IsActive.HasValue)
            query = query.Where(x => x.IsActive == input.IsActive.Value);

        // Counted before sorting and paging, so the total covers every matching row, not just the
        // returned page.
        var totalCount = await AsyncExecuter.CountAsync(query);

        // An empty sort string falls back to ordering by display name.
        query = query
            .ApplySorting(string.IsNullOrWhiteSpace(input.Sorting) ? nameof(ReceiptAccountEntity.DisplayName) : input.Sorting)
            .ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(query);
        var items = await MapToDtosAsync(entities);

        return Result.Ok(new PagedResultDto<ReceiptAccountDto>(totalCount, items)).ToResultDto();
    }

    [Authorize("GeneralLedger.ReceiptAccounts")]
    public async Task<ResultDto<ReceiptAccountDto>> GetAsync(Guid id)
    {
        var entity = await _repository.FindAsync(id);
        if (entity is null)
            return Result.Fail<ReceiptAccountDto>(_localizer["ReceiptAccountNotFound"]).ToResultDto();

        // The single entity is wrapped in a list so it shares the batch mapping used for lists.
        var dto = (await MapToDtosAsync([entity])).Single();
        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Has no permission attribute of its own, so any authenticated caller can fetch the active
    /// accounts, ordered by display name.
    /// </summary>
    public async Task<ResultDto<List<ReceiptAccountLookupDto>>> GetActiveLookupAsync()
    {
        var query = await _repository.GetQueryableAsync();
        var entities = await AsyncExecuter.ToListAsync(
            query.Where(x => x.IsActive).OrderBy(x => x.DisplayName));

        var items = entities.Select(x => new ReceiptAccountLookupDto
        {
            Id = x.Id,
            DisplayName = x.DisplayName,
            AccountId = x.AccountId
        }).ToList();

        return Result.Ok(items).ToResultDto();
    }

    [Authorize("GeneralLedger.ReceiptAccounts")]
    public async Task<ResultDto<List<SettlementAccountDto>>> GetPostableAccountsAsync()
    {
        var accounts = await LoadPostableAccountsAsync();
        // Sorted by account code, and the name uses the English name, or the Arabic one when the
        // English name is null.
        var items = accounts
            .OrderBy(x => x.Code)
            .Select(x => new SettlementAccountDto
            {
                Id = x.Id,
                Code = x.Code,
                Name = x.EnglishName ?? x.ArabicName
            })
            .ToList();

        return Result.Ok(items).ToResultDto();
    }

    [Authorize("GeneralLedger.ReceiptAccounts.Create")]
    public async Task<ResultDto<ReceiptAccountDto>> CreateAsync(CreateReceiptAccountDto input)
    {
        // Checks run in order: missing name, then non-postable account, then duplicate name, and
        // only the first failure is reported.
        if (string.IsNullOrWhiteSpace(input.DisplayName))
            return Result.Fail<ReceiptAccountDto>(_localizer["ReceiptAccountNameRequired"]).ToResultDto();

        var accountCheck = await EnsureAccountIsPostableAsync(input.AccountId);
        if (accountCheck.IsFailed)
            return Result.Fail<ReceiptAccountDto>(accountCheck.Errors).ToResultDto();

        // Trimming before the duplicate check means "  Cash " is compared and stored as "Cash".
        var displayName = input.DisplayName.Trim();

        var duplicate = await _repository.AnyAsync(x => x.DisplayName == displayName);
        if (duplicate)
            return Result.Fail<ReceiptAccountDto>(_localizer["ReceiptAccountNameAlreadyExists"]).ToResultDto();

        var entity = ReceiptAccountEntity.Create(new CreateReceiptAccountArgs
        {
            Id = GuidGenerator.Create(),
            DisplayName = displayName,
            AccountId = input.AccountId
        });

        await _repository.InsertAsync(entity);

        var dto = (await MapToDtosAsync([entity])).Single();
        return Result.Ok(dto).ToResultDto();
    }

    [Authorize("GeneralLedger.ReceiptAccounts.Edit")]
    public async Task<ResultDto<ReceiptAccountDto>> UpdateAsync(UpdateReceiptAccountDto input)
    {
        var entity = await _repository.FindAsync(input.Id);
        if (entity is null)
            return Result.Fail<ReceiptAccountDto>(_localizer["ReceiptAccountNotFound"]).ToResultDto();

        // The account is validated only when the caller supplies one, so a null AccountId skips
        // the check.
        if (input.AccountId.HasValue)
        {
            var accountCheck = await EnsureAccountIsPostableAsync(input.AccountId.Value);
            if (accountCheck.IsFailed)
                return Result.Fail<ReceiptAccountDto>(accountCheck.Errors).ToResultDto();
        }

        // A null or whitespace name becomes null here and is passed on as null rather than as
        // blank text.
        var displayName = string.IsNullOrWhiteSpace(input.DisplayName)
            ? null
            : input.DisplayName.Trim();

        // The duplicate query runs only when a new name differs from the current one, and it
        // excludes this entity, so keeping its own name is not a conflict.
        if (displayName is not null && displayName != entity.DisplayName)
        {
            var duplicate = await _repository.AnyAsync(x => x.DisplayName == displayName && x.Id != entity.Id);
            if (duplicate)
                return Result.Fail<ReceiptAccountDto>(_localizer["ReceiptAccountNameAlreadyExists"]).ToResultDto();
        }

        entity.Update(new UpdateReceiptAccountArgs
        {
            DisplayName = displayName,
            AccountId = input.AccountId,
            IsActive = input.IsActive
        });

        await _repository.UpdateAsync(entity);

        var dto = (await MapToDtosAsync([entity])).Single();
        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Uses the same filter as the list from GetPostableAccountsAsync, so an account offered there
    /// passes this check and any other is rejected with a localized error.
    /// </summary>
    private async Task<Result> EnsureAccountIsPostableAsync(Guid accountId)
    {
        var eligible = await LoadPostableAccountsAsync();

        return eligible.Any(x => x.Id == accountId)
            ? Result.Ok()
            : Result.Fail(_localizer["ReceiptAccountNotPostable"]);
    }

    /// <summary>
    /// Postable means flagged IsPostable with a null Identifier, and the matches are loaded into
    /// memory as a list rather than returned as a query.
    /// </summary>
    private async Task<List<AccountEntity>> LoadPostableAccountsAsync()
    {
        var query = await _accountRepository.GetQueryableAsync();
        return await AsyncExecuter.ToListAsync(query.Where(x => x.IsPostable && x.Identifier == null));
    }

    /// <summary>
    /// Collects distinct account ids so receipt accounts that share a ledger account need only one
    /// lookup; for example, three entities on two accounts query two ids in one call.
    /// </summary>
    private async Task<List<ReceiptAccountDto>> MapToDtosAsync(List<ReceiptAccountEntity> entities)
    {
        var accountIds = entities.Select(x => x.AccountId).Distinct().ToList();
        var accounts = await _accountRepository.GetListAsync(x => accountIds.Contains(x.Id));
        // The name falls back to ArabicName when EnglishName is null, and a receipt account whose
        // ledger account is not found gets an empty AccountName.
        var accountMap = accounts.ToDictionary(x => x.Id, x => x.EnglishName ?? x.ArabicName);

        return entities.Select(x => new ReceiptAccountDto
        {
            Id = x.Id,
            DisplayName = x.DisplayName,
            AccountId = x.AccountId,
            AccountName = accountMap.GetValueOrDefault(x.AccountId, ""),
            IsActive = x.IsActive
        }).ToList();
    }
}
