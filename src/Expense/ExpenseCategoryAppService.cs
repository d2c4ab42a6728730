/*
 * Serves the expense category endpoints: a paged list filtered by name, a single read that also
 * reports whether any expense points at the category, and create, update and delete, each behind
 * its own permission. Create and update both pass a non-empty requested account through
 * NormalizeAccountId and then ValidateAccountAsync before anything is written, so a rejected
 * account leaves no row changed. Update runs UpdateInternalAsync inside its own transactional unit
 * of work. There, validation, an optional repost of the category's expenses and the category save
 * happen in that order, and any failure rolls all of it back. Every response goes through
 * ToDtosAsync, which fills in account code and name from one batched account query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Args.Expense;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Permissions;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Linq;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Expense;

public partial class ExpenseCategoryAppService : GeneralLedgerAppService, IExpenseCategoryAppService
{
    /// <summary>
    /// These dependencies are assigned once in the constructor and only read afterwards.
    /// </summary>
    private readonly IRepository<ExpenseCategoryEntity, Guid> ExpenseCategoryRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IRepository<ExpenseEntity, Guid> ExpenseRepository;
    private readonly AccountManager AccountManager;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;
    private readonly IJournalManager JournalManager;

    public ExpenseCategoryAppService(
        IRepository<ExpenseCategoryEntity, Guid> expenseCategoryRepository,
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<ExpenseEntity, Guid> expenseRepository,
        AccountManager accountManager,
        IJournalManager journalManager,
        IStringLocalizer<GeneralLedgerResource> localizer
    )
    {
        ExpenseCategoryRepository = expenseCategoryRepository;
        AccountRepository = accountRepository;
        ExpenseRepository = expenseRepository;
        AccountManager = accountManager;
        JournalManager = journalManager;
        Localizer = localizer;
    }

    [Authorize(GeneralLedgerPermissions.ExpenseCategories.Default)]
    public async Task<ResultDto<PagedResultDto<ExpenseCategoryDto>>> GetListAsync(ExpenseCategoryGetListDto input)
    {
        // The name filter ignores case and surrounding whitespace on both sides. A null, empty or
        // blank Name skips the filter, so every category matches.
        var query = (await ExpenseCategoryRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Name),
                x => x.Name.Trim().ToLower().Contains(input.Name.Trim().ToLower()));

        // The count is taken before sorting and paging, so TotalCount covers all matches and not
        // just the page. For example, 45 matches with MaxResultCount 10 give 10 items and a
        // TotalCount of 45.
        var totalCount = await AsyncExecuter.CountAsync(query);

        query = query.ApplySorting(input.Sorting);
        query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(query);
        var result = new PagedResultDto<ExpenseCategoryDto>
        {
            Items = await ToDtosAsync(entities),
            TotalCount = totalCount
        };
        // ToResultDto wraps the FluentResults outcome in the response shape every endpoint here
        // returns.
        return Result.Ok(result).ToResultDto();
    }

    [Authorize(GeneralLedgerPermissions.ExpenseCategories.Default)]
    public async Task<ResultDto<ExpenseCategoryDto>> GetAsync(Guid id)
    {
        var entity = await ExpenseCategoryRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
            return Result.Fail<ExpenseCategoryDto>(Localizer["ExpenseCategoryNotFound"].Value)
                .ToResultDto();
        // ToDtosAsync works on lists, so the single entity is wrapped in one and the only
        // resulting DTO is taken back out.
        var dto = (await ToDtosAsync(new List<ExpenseCategoryEntity> { entity })).First();
        // Surface whether any Expense references this category.
        dto.HasExpenses = await ExpenseRepository.AnyAsync(e => e.CategoryId == id);
        return Result.Ok(dto).ToResultDto();
    }

    [Authorize(GeneralLedgerPermissions.ExpenseCategories.Create)]
    public async Task<ResultDto<ExpenseCategoryDto>> CreateAsync(CreateExpenseCategoryDto input)
    {
        // An empty Guid counts as no account, so a category can be created unmapped, and only a
        // real id goes through validation.
        var accountId = NormalizeAccountId(input.ExpenseSubAccountId);
        if (accountId.HasValue)
        {
            var validation = await ValidateAccountAsync(accountId.Value);
            if (validation.IsFailed)
                return Result.Fail<ExpenseCategoryDto>(validation.Errors).ToResultDto();
        }

        var args = new CreateExpenseCategoryArgs
        {
            Id = GuidGenerator.Create(),
            Name = input.Name,
            ExpenseSubAccountId = accountId
        };
        var entity = ExpenseCategoryEntity.Create(args);

        // autoSave flushes the insert at once rather than waiting for the surrounding unit of work
        // to complete.
        await ExpenseCategoryRepository.InsertAsync(entity, autoSave: true);

        return Result.Ok((await ToDtosAsync(new List<ExpenseCategoryEntity> { entity })).First())
            .ToResultDto();
    }

    /// <summary>
    /// The automatic unit of work is disabled so the method can open its own with requiresNew and
    /// choose between rollback and completion itself.
    /// </summary>
    [Authorize(GeneralLedgerPermissions.ExpenseCategories.Edit)]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<ExpenseCategoryDto>> UpdateAsync(Guid id, UpdateExpenseCategoryDto input)
    {
        // All reads/writes (the category itself, the mapping-change repost
        // and the final category save) happen inside ONE transactional
        // UnitOfWork.
        using var uow = UnitOfWorkManager.Begin(
            requiresNew: true, isTransactional: true, timeout: null, isolationLevel: null);
        // UpdateInternalAsync reports failures as a result instead of throwing, so the IsFailed
        // check below is what decides between rollback and commit.
        var result = await UpdateInternalAsync(id, input);
        if (result.IsFailed)
        {
            // Roll back so a repost that already changed rows does not stay
            // partially applied.
            await uow.RollbackAsync();
            return result;
        }

        // Completing commits the category save together with any repost done inside
        // UpdateInternalAsync.
        await uow.CompleteAsync();
        return result;
    }

    [Authorize(GeneralLedgerPermissions.ExpenseCategories.Delete)]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        // A missing id returns the localized not-found failure instead of throwing.
        var entity = await ExpenseCategoryRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
            return Result.Fail(Localizer["ExpenseCategoryNotFound"].Value).ToResultDto();

        await ExpenseCategoryRepository.DeleteAsync(entity, autoSave: true);
        return Result.Ok().ToResultDto();
    }

    private async Task<ResultDto<ExpenseCategoryDto>> UpdateInternalAsync(Guid id, UpdateExpenseCategoryDto input)
    {
        var entity = await ExpenseCategoryRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
            return Result.Fail<ExpenseCategoryDto>(Localizer["ExpenseCategoryNotFound"].Value).ToResultDto();

        // Both sides are normalized, so an empty Guid in the request or in the stored entity
        // compares as null.
        var requestedId = NormalizeAccountId(input.ExpenseSubAccountId);
        var currentId = NormalizeAccountId(entity.ExpenseSubAccountId);
        // A mapping change needs a real requested id that differs from the stored one. Stored null
        // with requested A gives true, and stored A with requested A gives false. Stored A with
        // requested null or Guid.Empty also gives false, so no validation or repost runs, yet the
        // save below still writes null and clears the mapping.
        var mappingChanges = requestedId.HasValue && requestedId != currentId;
        if (mappingChanges)
        {
            // Enforce the exact same rules as CreateAsync.
            var validation = await ValidateAccountAsync(requestedId.Value);
            if (validation.IsFailed)
                return Result.Fail<ExpenseCategoryDto>(validation.Errors).ToResultDto();
        }

        (int Reposted, int Skipped)? repost = null;
        // Repost runs only when the caller asked for it, the mapping really changes and at least
        // one expense uses this category; otherwise repost stays null. The current id, which may
        // be null, is passed as the old account.
        if (input.RepostExistingExpenses && mappingChanges &&
            await ExpenseRepository.AnyAsync(e => e.CategoryId == id))
        {
            var repostResult = await RepostExistingExpensesAsync(id, currentId, requestedId!.Value);
            // A failed repost returns before the category is touched, and UpdateAsync then rolls
            // back whatever the repost had already changed.
            if (repostResult.IsFailed)
                return Result.Fail<ExpenseCategoryDto>(repostResult.Errors).ToResultDto();
            repost = repostResult.Value;
        }

        // requestedId is written even when mappingChanges is false, so the stored mapping always
        // ends up equal to the normalized request.
        entity.Update(new UpdateExpenseCategoryArgs
        {
            Name = input.Name,
            ExpenseSubAccountId = requestedId
        });
        await ExpenseCategoryRepository.UpdateAsync(entity, autoSave: true);
        var dto = (await ToDtosAsync(new List<ExpenseCategoryEntity> { entity })).First();
        // Surface the repost outcome for UI messaging; null when no repost ran.
        dto.RepostedCount = repost?.Reposted;
        dto.RepostSkippedCount = repost?.Skipped;
        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Validates a new category account/mapping against the exact rules both
    /// create and update enforce: existing, postable, a leaf account, not
    /// under a sub-ledger root, not under an actor account root. Any failure
    /// is a blocker; the caller aborts without a partial save.
    /// </summary>
    private async Task<Result> ValidateAccountAsync(Guid accountId)
    {
        // The checks run in order and stop at the first failure, so each error names only the
        // earliest broken rule. A failed lookup and a successful one with a null value both count
        // as a missing account.
        Result<AccountEntity> accountResult = await AccountManager.GetAsync(accountId);
        if (accountResult.IsFailed || accountResult.Value == null)
            return Result.Fail(Localizer["ExpenseCategoryAccountNotFound"].Value);
        var account = accountResult.Value;
        if (!account.IsPostable)
            return Result.Fail(Localizer["ExpenseCategoryAccountNotPostable"].Value);
        // Any account whose ParentId equals this id makes it a non-leaf.
        if (await AccountRepository.AnyAsync(a => a.ParentId == accountId))
            return Result.Fail(Localizer["ExpenseCategoryAccountMustBeLeaf"].Value);
        // The same tree check runs twice with different root sets, first the sub-ledger roots and
        // then the actor account roots, and each has its own error message.
        List<Guid> subLedgerRootIds = await AccountTreeBuilder.GetSubLedgerRootIdsAsync(AccountRepository);
        if (await AccountTreeBuilder.IsUnderSubLedgerAsync(
                AccountRepository, account, subLedgerRootIds, true))
            return Result.Fail(Localizer["ExpenseCategoryAccountSubLedger"].Value);
        List<Guid> actorRootIds = await AccountTreeBuilder.GetActorAccountRootIdsAsync(AccountRepository);
        if (await AccountTreeBuilder.IsUnderSubLedgerAsync(
                AccountRepository, account, actorRootIds, true))
            return Result.Fail(Localizer["ExpenseCategoryAccountActorAccount"].Value);
        return Result.Ok();
    }

    private async Task<Result<AccountEntity>> ResolveAccountAsync(Guid? accountId)
    {
        // A given id is only loaded; none of the postable, leaf or tree rules of
        // ValidateAccountAsync apply. A missing account fails with its own localized message.
        if (accountId.HasValue)
        {
            Result<AccountEntity> accountResult = await AccountManager.GetAsync(accountId.Value);
            if (accountResult.IsFailed || accountResult.Value == null)
                return Result.Fail<AccountEntity>(Localizer["ExpenseSubAccountNotFound"].Value);
            return Result.Ok(accountResult.Value);
        }

        // No mapped sub-account: fall back to the ExpenseAccount root.
        Result<AccountEntity> rootResult = await AccountManager.GetParentAccountByIdentifierAsync("ExpenseAccount");
        if (rootResult.IsFailed || rootResult.Value == null)
            return Result.Fail<AccountEntity>(Localizer["ExpenseAccountRootNotFound"].Value);
        return Result.Ok(rootResult.Value);
    }

    private async Task<List<ExpenseCategoryDto>> ToDtosAsync(List<ExpenseCategoryEntity> entities)
    {
        // One bulk account read per page. Accounts are read through
        // AccountManager.CreateFilteredQuery, the filtered account read surface.
        var accountIds = entities
            .Where(e => e.ExpenseSubAccountId.HasValue)
            .Select(e => e.ExpenseSubAccountId!.Value)
            .Distinct()
            .ToList();
        // The dictionary stays empty when no category is mapped, and the account query is then
        // skipped entirely.
        var accounts = new Dictionary<Guid, AccountEntity>();
        if (accountIds.Count > 0)
        {
            // Contains on the id list lets the provider turn the filter into a single query for
            // the whole page.
            var accountQuery = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs())).Value!
                .Where(x => accountIds.Contains(x.Id));
            var accountEntities = await AsyncExecuter.ToListAsync(accountQuery);
            // Keys are account ids, so each mapped category finds its account by a direct lookup.
            accounts = accountEntities.ToDictionary(a => a.Id);
        }

        return entities.Select(entity =>
            {
                var dto = ExpenseCategoryMapper.ToExpenseCategoryDto(entity);
                // A mapped id that the filtered query did not return leaves code and name at
                // whatever the mapper set.
                if (entity.ExpenseSubAccountId.HasValue &&
                    accounts.TryGetValue(entity.ExpenseSubAccountId.Value, out var account))
                {
                    dto.ExpenseSubAccountCode = account.Code;
                    dto.ExpenseSubAccountName = account.EnglishName;
                }
                return dto;
            })
            .ToList();
    }

    private static Guid? NormalizeAccountId(Guid? accountId)
    {
        // Both null and Guid.Empty become null, and any other id passes through unchanged. Callers
        // therefore only need HasValue to know whether an account was chosen.
        return accountId is not null && accountId.Value != Guid.Empty ? accountId : null;
    }

    /// <summary>
    /// Moves each expense of the category from the old account (the ExpenseAccount root when it had
    /// none) to the new one: a pair under the expense's reference credits the old account and debits
    /// the new, and the expense is linked to the new debit leg. An expense whose debit leg is
    /// missing, reversed, voided or on another account is skipped.
    /// </summary>
    private async Task<Result<(int Reposted, int Skipped)>> RepostExistingExpensesAsync(Guid categoryId, Guid? oldAccountId, Guid newAccountId)
    {
        var oldAccount = await ResolveAccountAsync(oldAccountId);
        if (oldAccount.IsFailed)
            return Result.Fail<(int, int)>(oldAccount.Errors);

        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        int reposted = 0, skipped = 0;
        foreach (var expense in await ExpenseRepository.GetListAsync(e => e.CategoryId == categoryId))
        {
            var journal = (await JournalManager.GetAsync(expense.JournalId)).ValueOrDefault;
            if (journal is null || journal.AccountId != oldAccount.Value.Id || journal.AccountId == newAccountId
                || journal.Status is JournalStatusEnum.Reversed or JournalStatusEnum.Voided)
            {
                skipped++;
                continue;
            }

            CreateJournalDto Leg(Guid accountId, decimal? debit, decimal? credit) => new()
            {
                AccountId = accountId, RequestDate = journal.RequestDate, Debit = debit, Credit = credit,
                Notes = $"Repost of Expense {expense.Id}", ReferenceId = journal.ReferenceId, ExchangeRate = 0,
                TransactionType = TransactionTypeEnum.Normal, EntryType = EntryTypeEnum.Adjustment,
                Status = JournalStatusEnum.Pending, BranchId = expense.BranchId, UseHeadOfficeBranch = true
            };
            var created = await journalAppService.CreateAsync(new List<CreateJournalDto>
            {
                Leg(oldAccount.Value.Id, null, journal.Debit),
                Leg(newAccountId, journal.Debit, null)
            });
            if (created.IsFailed)
                return Result.Fail<(int, int)>(created.Errors.Select(e => e.Message));

            expense.LinkJournal(created.Value!.Single(j => j.AccountId == newAccountId).Id);
            await ExpenseRepository.UpdateAsync(expense, autoSave: true);
            reposted++;
        }
        return Result.Ok((reposted, skipped));
    }
}
