using Volo.Abp.Domain.Entities;
using FluentResults;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenneVel.GeneralLedger.Account;

public class AccountManager : DomainService
{
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IDataFilter DataFilter;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public AccountManager(
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IDataFilter dataFilter,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        AccountRepository = accountRepository;
        JournalRepository = journalRepository;
        DataFilter = dataFilter;
        Localizer = localizer;
    }

    public async Task<Result<AccountEntity>> GetAsync(Guid id)
    {
        var account = await AccountRepository.FindAsync(id);
        return account == null ? Result.Fail<AccountEntity>(Localizer["ChartOfAccountsAccountNotFound"]) : Result.Ok(account);
    }

    public async Task<Result<AccountEntity>> GetByIdentifierAsync(string identifier)
    {
        var account = await AccountRepository.FirstOrDefaultAsync(x => x.Identifier == identifier);
        return account == null ? Result.Fail<AccountEntity>(Localizer["ChartOfAccountsAccountNotFound"]) : Result.Ok(account);
    }

    /// <summary>The account that carries a role identifier, under which the role's accounts are kept.</summary>
    public async Task<Result<AccountEntity>> GetParentAccountByIdentifierAsync(string identifier)
    {
        var account = await AccountRepository.FirstOrDefaultAsync(x => x.Identifier == identifier);
        return account == null
            ? Result.Fail<AccountEntity>(Localizer["ChartOfAccountsRoleNotMapped", identifier])
            : Result.Ok(account);
    }

    public async Task<Result<AccountEntity>> RestoreDeletedByIdentifierAsync(string identifier)
    {
        using (DataFilter.Disable<ISoftDelete>())
        {
            var account = await AccountRepository.FirstOrDefaultAsync(x => x.Identifier == identifier && x.IsDeleted);
            if (account == null)
                return Result.Fail<AccountEntity>(Localizer["ChartOfAccountsAccountNotFound"]);

            account.IsDeleted = false;
            account.DeletionTime = null;
            account.DeleterId = null;
            await AccountRepository.UpdateAsync(account, autoSave: true);
            return Result.Ok(account);
        }
    }

    public async Task<Result<IQueryable<AccountEntity>>> CreateFilteredQuery(AccountCreateFilteredQueryArgs args)
    {
        var query = (await AccountRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(args.Code), x => x.Code.Contains(args.Code!))
            .WhereIf(args.ParentId.HasValue, x => x.ParentId == args.ParentId)
            .WhereIf(!string.IsNullOrWhiteSpace(args.ArabicName), x => x.ArabicName.Contains(args.ArabicName!))
            .WhereIf(!string.IsNullOrWhiteSpace(args.EnglishName), x => x.EnglishName.Contains(args.EnglishName!))
            .WhereIf(args.DefaultType.HasValue, x => x.DefaultType == args.DefaultType)
            .WhereIf(args.AccountType.HasValue, x => x.AccountType == args.AccountType)
            .WhereIf(args.BalanceFrom.HasValue, x => x.Balance >= args.BalanceFrom)
            .WhereIf(args.BalanceTo.HasValue, x => x.Balance <= args.BalanceTo);
        return Result.Ok(query);
    }

    /// <summary>
    /// Places the account under its parent. <paramref name="allowSubLedgerLeaf"/> marks the
    /// structural leaves that identifier resolution creates; both kinds are placed the same way.
    /// </summary>
    public async Task<Result<AccountEntity>> CreateAsync(AccountEntity entity, bool allowSubLedgerLeaf = false)
    {
        var depthResult = await DepthUnderAsync(entity.ParentId);
        if (depthResult.IsFailed)
            return depthResult.ToResult<AccountEntity>();

        if (entity.Id == Guid.Empty) EntityHelper.TrySetId(entity, () => GuidGenerator.Create(), true);
        entity.SetParent(entity.ParentId, depthResult.Value, await RootOfAsync(entity.ParentId));
        return Result.Ok(await AccountRepository.InsertAsync(entity, autoSave: true));
    }

    public async Task<Result<AccountEntity>> UpdateAsync(AccountEntity entity, UpdateAccountArgs args)
    {
        var oldParentId = entity.ParentId;
        entity.Update(args);
        if (entity.ParentId != oldParentId)
        {
            var moved = await MoveAsync(entity, entity.ParentId);
            if (moved.IsFailed)
                return moved.ToResult<AccountEntity>();
        }

        return Result.Ok(await AccountRepository.UpdateAsync(entity, autoSave: true));
    }

    public async Task<Result<AccountEntity>> UpdateHierarchyNodeAsync(AccountEntity entity, string code,
        string englishName, string arabicName, AccountDefaultTypeEnum defaultType, Guid? parentId)
    {
        entity.UpdateHierarchyNode(code, englishName, arabicName, defaultType);
        if (parentId != entity.ParentId)
        {
            var moved = await MoveAsync(entity, parentId);
            if (moved.IsFailed)
                return moved.ToResult<AccountEntity>();
        }

        return Result.Ok(await AccountRepository.UpdateAsync(entity, autoSave: true));
    }

    /// <summary>Moves an account (kept as it is) under a new root.</summary>
    public async Task<Result<AccountEntity>> ParkAsync(AccountEntity root, AccountEntity account)
    {
        var moved = await MoveAsync(account, root.Id);
        if (moved.IsFailed)
            return moved.ToResult<AccountEntity>();

        return Result.Ok(await AccountRepository.UpdateAsync(account, autoSave: true));
    }

    /// <summary>An account with sub-accounts, journals or a balance keeps its history and is not deleted.</summary>
    public async Task<Result> DeleteAsync(Guid id)
    {
        var account = await AccountRepository.FindAsync(id);
        if (account == null)
            return Result.Fail(Localizer["ChartOfAccountsAccountNotFound"]);
        if (await AccountRepository.AnyAsync(x => x.ParentId == id))
            return Result.Fail(Localizer["ChartOfAccountsAccountHasChildren"]);
        if (account.Balance != 0 || await JournalRepository.AnyAsync(x => x.AccountId == id))
            return Result.Fail(Localizer["ChartOfAccountsAccountHasHistory"]);

        await AccountRepository.DeleteAsync(account, autoSave: true);
        return Result.Ok();
    }

    /// <summary>True when the account lies below the ancestor, at any depth.</summary>
    public async Task<bool> IsUnderAsync(Guid ancestorId, Guid accountId)
    {
        var parentId = (await AccountRepository.FindAsync(accountId))?.ParentId;
        while (parentId.HasValue && parentId != ancestorId)
            parentId = (await AccountRepository.FindAsync(parentId.Value))?.ParentId;
        return parentId.HasValue;
    }

    public async Task<Result<decimal>> GetAccountBalanceAsync(Guid id)
    {
        var account = await GetAsync(id);
        return account.IsFailed ? account.ToResult<decimal>() : Result.Ok(account.Value.Balance);
    }

    public async Task UpdateBalanceAsync(AccountEntity account, decimal credit, decimal debit)
    {
        account.ApplyMovement(credit, debit);
        await AccountRepository.UpdateAsync(account, autoSave: true);
    }

    private async Task<Result<int>> DepthUnderAsync(Guid? parentId)
    {
        if (!parentId.HasValue)
            return Result.Ok(0);

        var parent = await AccountRepository.FindAsync(parentId.Value);
        return parent == null
            ? Result.Fail<int>(Localizer["ChartOfAccountsParentNotFound"])
            : Result.Ok(parent.Depth + 1);
    }

    private async Task<Guid?> RootOfAsync(Guid? parentId) =>
        parentId.HasValue ? (await AccountRepository.FindAsync(parentId.Value))?.RootId : null;

    /// <summary>Sets the new parent and the depth of the account and of every account below it.</summary>
    private async Task<Result> MoveAsync(AccountEntity entity, Guid? parentId)
    {
        var depthResult = await DepthUnderAsync(parentId);
        if (depthResult.IsFailed)
            return depthResult.ToResult();

        entity.SetParent(parentId, depthResult.Value, await RootOfAsync(parentId));
        var frontier = new List<AccountEntity> { entity };
        while (frontier.Count > 0)
        {
            var ids = frontier.Select(x => x.Id).ToList();
            var depths = frontier.ToDictionary(x => x.Id, x => x.Depth);
            var children = await AccountRepository.GetListAsync(x => x.ParentId.HasValue && ids.Contains(x.ParentId.Value));
            foreach (var child in children)
                child.SetParent(child.ParentId, depths[child.ParentId!.Value] + 1, entity.RootId);
            await AccountRepository.UpdateManyAsync(children);
            frontier = children;
        }

        return Result.Ok();
    }
}
