/*
 * Holds the chart-of-accounts checks run before a change: a nature change, a move and a creation.
 * Each check returns an ok or a failed Result with a localized message. The checks only read
 * accounts and journals; they write nothing.
 */
using FluentResults;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Account;

/// <summary>Refuses chart-of-accounts changes that would break the hierarchy or posted history.</summary>
public class AccountChangeGuard : ITransientDependency
{
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public AccountChangeGuard(
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        AccountRepository = accountRepository;
        JournalRepository = journalRepository;
        Localizer = localizer;
    }

    /// <summary>An account that already carries journals or a balance keeps its nature.</summary>
    public async Task<Result> ValidateNatureChangeAsync(AccountEntity account, AccountDefaultTypeEnum newNature)
    {
        if (account.DefaultType == newNature)
            return Result.Ok();
        // The balance test comes first, so the journal query runs only for an account whose
        // balance is zero.
        if (account.Balance != 0 || await JournalRepository.AnyAsync(x => x.AccountId == account.Id))
            return Result.Fail(Localizer["ChartOfAccountsNatureHasHistory"]);
        return Result.Ok();
    }

    /// <summary>An account cannot be moved under itself or under one of its own descendants.</summary>
    public async Task<Result> ValidateMoveAsync(AccountEntity account, Guid? newParentId)
    {
        var parentId = newParentId;
        // Walks up from the proposed parent and fails on meeting the account itself. Moving A
        // under its child B reads B, then B's parent A, and fails. The walk also ends at a root,
        // at a parent id that finds no account, or after 32 steps.
        for (var depth = 0; parentId.HasValue && depth < 32; depth++)
        {
            if (parentId.Value == account.Id)
                return Result.Fail(Localizer["ChartOfAccountsMoveCycle"]);
            parentId = (await AccountRepository.FindAsync(parentId.Value))?.ParentId;
        }

        return Result.Ok();
    }

    /// <summary>A new account needs an existing parent.</summary>
    public async Task<Result> ValidateCreateAsync(AccountEntity account, bool allowSubLedgerLeaf)
    {
        // A root account needs no parent check.
        if (!account.ParentId.HasValue)
            return Result.Ok();
        var parent = await AccountRepository.FindAsync(account.ParentId.Value);
        if (parent == null)
            return Result.Fail(Localizer["ChartOfAccountsParentNotFound"]);
        return Result.Ok();
    }
}
