/*
 * Lists, reads, creates and updates payment instruments, and reports every outcome as a
 * FluentResults result turned into a ResultDto instead of throwing. Create and update check the
 * settlement account through EnsureSettlementAccountIsEligibleAsync. That check reuses the same
 * eligible-account query that GetSettlementAccountsAsync offers for picking, so the picker and the
 * validation always agree. Each returned DTO passes through MapToDtosAsync, which resolves
 * settlement account names in one batched lookup. Writes use autoSave false, so saving is left to
 * the surrounding unit of work.
 */
using Melteria.Shared.Common;
using Melteria.Masterdata.Extensions;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.PaymentInstrument;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.PaymentInstrument;

/// <summary>
/// The class-level attribute requires an authenticated caller for every method, including
/// GetActiveAsync, which carries no permission of its own.
/// </summary>
[Authorize]
public class PaymentInstrumentAppService : GeneralLedgerAppService, IPaymentInstrumentAppService
{
    private readonly IRepository<PaymentInstrumentEntity, Guid> _repository;
    private readonly IRepository<AccountEntity, Guid> _accountRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

    public PaymentInstrumentAppService(
        IRepository<PaymentInstrumentEntity, Guid> repository,
        IRepository<AccountEntity, Guid> accountRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        _repository = repository;
        _accountRepository = accountRepository;
        _localizer = localizer;
    }

    [Authorize("GeneralLedger.PaymentInstruments")]
    public async Task<ResultDto<PagedResultDto<PaymentInstrumentDto>>> GetListAsync(PaymentInstrumentGetListDto input)
    {
        var query = await _repository.GetQueryableAsync();

        // Each filter is added only when its input is supplied, so an empty input lists all
        // instruments.
        if (!string.IsNullOrWhiteSpace(input.DisplayName))
            query = query.Where(x => x.DisplayName.Contains(input.DisplayName));

        if (input.InstrumentType.HasValue)
            query = query.Where(x => x.InstrumentType == input.InstrumentType.Value);

        if (input.IsActive.HasValue)
            query = query.Where(x => x.IsActive == input.IsActive.Value);

        // The count is taken after filtering but before sorting and paging, so TotalCount covers
        // all matches. For example, 37 matches with MaxResultCount 10 give 10 items and a
        // TotalCount of 37.
        var totalCount = await AsyncExecuter.CountAsync(query);

        // Results sort by DisplayName when no sorting is given; a supplied Sorting string is
        // passed through unchanged.
        query = query.ApplySorting(string.IsNullOrWhiteSpace(input.Sorting) ? nameof(PaymentInstrumentDto.DisplayName) : input.Sorting)
                     .ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(query);
        var items = await MapToDtosAsync(entities);

        return Result.Ok(new PagedResultDto<PaymentInstrumentDto>
        {
            Items = items,
            TotalCount = totalCount
        }).ToResultDto();
    }

    [Authorize("GeneralLedger.PaymentInstruments")]
    public async Task<ResultDto<PaymentInstrumentDto>> GetAsync(Guid id)
    {
        var entity = await _repository.FindAsync(id);
        if (entity == null)
            return Result.Fail<PaymentInstrumentDto>(_localizer["InstrumentNotFound"]).ToResultDto();

        // MapToDtosAsync works on lists, so the single entity is wrapped; one entity in yields
        // exactly one DTO out, which Single relies on.
        var dto = (await MapToDtosAsync(new List<PaymentInstrumentEntity> { entity })).Single();
        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Returns every active instrument as a lookup item, ordered by display name and without
    /// paging.
    /// </summary>
    public async Task<ResultDto<List<PaymentInstrumentLookupDto>>> GetActiveAsync()
    {
        var query = await _repository.GetQueryableAsync();

        var entities = await AsyncExecuter.ToListAsync(
            query.Where(x => x.IsActive)
                 .OrderBy(x => x.DisplayName));

        var items = entities.Select(x => new PaymentInstrumentLookupDto
        {
            Id = x.Id,
            InstrumentType = x.InstrumentType,
            DisplayName = x.DisplayName,
            Handle = x.Handle,
            RequireProof = x.RequireProof
        }).ToList();

        return Result.Ok(items).ToResultDto();
    }

    [Authorize("GeneralLedger.PaymentInstruments")]
    public async Task<ResultDto<List<SettlementAccountDto>>> GetSettlementAccountsAsync(PaymentInstrumentTypeEnum instrumentType)
    {
        // Sorted by account code; the name uses the Arabic name when the English name is null.
        var accounts = await LoadEligibleSettlementAccountsAsync(instrumentType);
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

    [Authorize("GeneralLedger.PaymentInstruments.Create")]
    public async Task<ResultDto<PaymentInstrumentDto>> CreateAsync(CreatePaymentInstrumentDto input)
    {
        // Eligibility is checked before the handle, so an ineligible account fails first, and its
        // localized errors are passed back unchanged.
        var settlementCheck = await EnsureSettlementAccountIsEligibleAsync(input.InstrumentType, input.SettlementAccountId);
        if (settlementCheck.IsFailed)
            return Result.Fail<PaymentInstrumentDto>(settlementCheck.Errors).ToResultDto();

        // The query has no IsActive filter, so an inactive instrument with the same handle also
        // blocks creation.
        if (await _repository.AnyAsync(x => x.Handle == input.Handle))
            return Result.Fail<PaymentInstrumentDto>(_localizer["InstrumentHandleAlreadyExists"]).ToResultDto();

        var entity = PaymentInstrumentEntity.Create(new CreatePaymentInstrumentArgs
        {
            Id = GuidGenerator.Create(),
            InstrumentType = input.InstrumentType,
            DisplayName = input.DisplayName,
            Handle = input.Handle,
            SettlementAccountId = input.SettlementAccountId,
            RequireProof = input.RequireProof
        });

        // Because nothing is saved yet, the returned DTO is built from the in-memory entity.
        await _repository.InsertAsync(entity, autoSave: false);

        var dto = (await MapToDtosAsync(new List<PaymentInstrumentEntity> { entity })).Single();
        return Result.Ok(dto).ToResultDto();
    }

    [Authorize("GeneralLedger.PaymentInstruments.Edit")]
    public async Task<ResultDto<PaymentInstrumentDto>> UpdateAsync(UpdatePaymentInstrumentDto input)
    {
        var entity = await _repository.FindAsync(input.Id);
        if (entity == null)
            return Result.Fail<PaymentInstrumentDto>(_localizer["InstrumentNotFound"]).ToResultDto();

        // The settlement account is checked again only when a new one is supplied, and it is
        // checked against the stored InstrumentType because an update cannot change the type.
        if (input.SettlementAccountId.HasValue)
        {
            var settlementCheck = await EnsureSettlementAccountIsEligibleAsync(entity.InstrumentType, input.SettlementAccountId.Value);
            if (settlementCheck.IsFailed)
                return Result.Fail<PaymentInstrumentDto>(settlementCheck.Errors).ToResultDto();
        }

        // A blank or unchanged handle skips the query, and excluding the instrument's own Id stops
        // it from clashing with itself.
        var handleTaken = !string.IsNullOrWhiteSpace(input.Handle) &&
                          input.Handle != entity.Handle &&
                          await _repository.AnyAsync(x => x.Handle == input.Handle && x.Id != entity.Id);
        if (handleTaken)
            return Result.Fail<PaymentInstrumentDto>(_localizer["InstrumentHandleAlreadyExists"]).ToResultDto();

        entity.Update(new UpdatePaymentInstrumentArgs
        {
            DisplayName = input.DisplayName,
            Handle = input.Handle,
            SettlementAccountId = input.SettlementAccountId,
            RequireProof = input.RequireProof,
            IsActive = input.IsActive
        });

        await _repository.UpdateAsync(entity, autoSave: false);

        var dto = (await MapToDtosAsync(new List<PaymentInstrumentEntity> { entity })).Single();
        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Loads the whole eligible list for the type and tests membership in memory; any account
    /// outside the list fails with SettlementAccountNotEligible.
    /// </summary>
    private async Task<Result> EnsureSettlementAccountIsEligibleAsync(PaymentInstrumentTypeEnum instrumentType, Guid accountId)
    {
        var eligible = await LoadEligibleSettlementAccountsAsync(instrumentType);
        return eligible.Any(x => x.Id == accountId)
            ? Result.Ok()
            : Result.Fail(_localizer["SettlementAccountNotEligible"]);
    }

    /// <summary>
    /// Returns a materialized list, not a query. CashBank instruments may use only postable
    /// accounts under the account whose Identifier is "CashBankAccount". All other types may use
    /// postable Asset accounts that have no Identifier.
    /// </summary>
    private async Task<List<AccountEntity>> LoadEligibleSettlementAccountsAsync(PaymentInstrumentTypeEnum instrumentType)
    {
        var query = await _accountRepository.GetQueryableAsync();

        if (instrumentType == PaymentInstrumentTypeEnum.CashBank)
        {
            // CashBank instruments can only settle to postable accounts in the subtree
            // of the Cash&Bank control account, found by its well-known identifier.
            var cashBankRootId = await AsyncExecuter.FirstOrDefaultAsync(
                query.Where(x => x.Identifier == "CashBankAccount")
                     .Select(x => (Guid?)x.Id));

            // Without that root account the eligible set is empty, so every CashBank create, and
            // every CashBank update that names an account, fails eligibility.
            if (cashBankRootId == null)
                return new List<AccountEntity>();

            // The subtree ids are computed separately and then used as an in-list filter, so the
            // final query keeps only the postable accounts among them.
            var cashBankSubtreeIds = await AccountTreeBuilder.GetSubtreeAccountIdsAsync(_accountRepository, cashBankRootId.Value);

            return await AsyncExecuter.ToListAsync(
                query.Where(x => cashBankSubtreeIds.Contains(x.Id) && x.IsPostable));
        }

        // Requiring a null Identifier leaves out the CashBank root and any other account marked
        // with an identifier.
        return await AsyncExecuter.ToListAsync(
            query.Where(x => x.AccountType == AccountTypeEnum.Asset && x.IsPostable && x.Identifier == null));
    }

    private async Task<List<PaymentInstrumentDto>> MapToDtosAsync(List<PaymentInstrumentEntity> entities)
    {
        // Distinct ids let one account query serve all entities; an account that is not found
        // gives an empty SettlementAccountName.
        var accountIds = entities.Select(x => x.SettlementAccountId).Distinct().ToList();

        var accounts = await _accountRepository.GetListAsync(x => accountIds.Contains(x.Id));
        var accountMap = accounts.ToDictionary(x => x.Id, x => x.EnglishName ?? x.ArabicName);

        return entities.Select(x => new PaymentInstrumentDto
        {
            Id = x.Id,
            InstrumentType = x.InstrumentType,
            DisplayName = x.DisplayName,
            Handle = x.Handle,
            SettlementAccountId = x.SettlementAccountId,
            SettlementAccountName = accountMap.GetValueOrDefault(x.SettlementAccountId, ""),
            IsActive = x.IsActive,
            RequireProof = x.RequireProof
        }).ToList();
    }
}
