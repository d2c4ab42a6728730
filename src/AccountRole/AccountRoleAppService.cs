/*
 * Lists the system-account roles from AccountRoleCatalog with the account that holds each one, and
 * assigns a role to an account. GetListAsync runs two queries: one loads every account whose
 * identifier belongs to a catalog role, and one finds which of those accounts have journals. It
 * then builds one row per role. AssignAsync checks the request in a fixed order and changes
 * nothing until every check passes. It then clears the identifier from the account that held it
 * before and sets it on the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.AccountRole;

/// <summary>
/// Reads and sets the system-account roles: each role
/// identifier (see <see cref="AccountRoleCatalog"/>) points at an existing
/// account. Assigning a role requires the chart of accounts role management permission.
/// </summary>
[Authorize("GeneralLedger.ChartOfAccounts")]
public class AccountRoleAppService : GeneralLedgerAppService, IAccountRoleAppService
{
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public AccountRoleAppService(
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        AccountRepository = accountRepository;
        JournalRepository = journalRepository;
        Localizer = localizer;
    }

    public async Task<ResultDto<List<AccountRoleDto>>> GetListAsync()
    {
        // An account with a null identifier can never match a role, so the first filter keeps the
        // second from comparing against null.
        var identifiers = AccountRoleCatalog.Roles.Select(r => r.Identifier).ToList();
        var accounts = await (await AccountRepository.GetQueryableAsync())
            .Where(a => a.Identifier != null && identifiers.Contains(a.Identifier))
            .ToListAsync();
        // The account ids come from the list loaded above. When no role is assigned the list is
        // empty, so nothing matches and every row reports HasJournals as false.
        var accountIdsWithJournals = await (await JournalRepository.GetQueryableAsync())
            .Where(j => accounts.Select(a => a.Id).Contains(j.AccountId))
            .Select(j => j.AccountId)
            .Distinct()
            .ToListAsync();

        // Rows follow catalog order and include unassigned roles, whose account fields stay null.
        var rows = AccountRoleCatalog.Roles.Select(role =>
        {
            // If two accounts carry the same identifier, only the first one loaded is shown.
            var account = accounts.FirstOrDefault(a => a.Identifier == role.Identifier);
            return new AccountRoleDto
            {
                Identifier = role.Identifier,
                Nature = role.Nature,
                IsSubLedgerParent = role.IsSubLedgerParent,
                AccountId = account?.Id,
                AccountCode = account?.Code,
                AccountEnglishName = account?.EnglishName,
                AccountArabicName = account?.ArabicName,
                AccountType = account?.AccountType,
                HasJournals = account != null && accountIdsWithJournals.Contains(account.Id)
            };
        }).ToList();

        return Result.Ok(rows).ToResultDto();
    }

    [Authorize("GeneralLedger.ChartOfAccounts.ManageRoles")]
    public async Task<ResultDto<AccountRoleDto>> AssignAsync(AssignAccountRoleInput input)
    {
        // An unknown identifier fails before any database access.
        var role = AccountRoleCatalog.Find(input.Identifier);
        if (role == null)
            return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleUnknown"]).ToResultDto();

        var target = await AccountRepository.FindAsync(input.AccountId);
        if (target == null)
            return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleAccountNotFound"]).ToResultDto();

        // Assigning a role again to the account that already holds it passes this check; only a
        // different role blocks it.
        if (target.Identifier != null && target.Identifier != role.Identifier)
            return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleAlreadyAssigned"]).ToResultDto();

        // The account's default type must match the role's nature.
        if (target.DefaultType != role.Nature)
            return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleNatureMismatch"]).ToResultDto();

        // Only sub-ledger parent roles may point at an account that is not postable.
        if (!role.IsSubLedgerParent && !target.IsPostable)
            return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleNotPostable"]).ToResultDto();

        // The sub-ledger roots are loaded once and passed in. A target that AccountTreeBuilder
        // reports as under one of them is rejected.
        var subLedgerRootIds = await AccountTreeBuilder.GetSubLedgerRootIdsAsync(AccountRepository);
        if (await AccountTreeBuilder.IsUnderSubLedgerAsync(AccountRepository, target, subLedgerRootIds))
            return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleUnderSubLedger"]).ToResultDto();

        // Move the role off any account that already carries this identifier.
        var current = await AccountRepository.FirstOrDefaultAsync(a => a.Identifier == role.Identifier);
        // When the current holder is the target itself, nothing is cleared and the later update
        // writes the same identifier again.
        if (current != null && current.Id != target.Id)
        {
            var hasJournals = await (await JournalRepository.GetQueryableAsync())
                .AnyAsync(j => j.AccountId == current.Id);
            // A previous holder with any journal or a non-zero balance blocks the move. Nothing
            // has been saved yet at this point, so both accounts stay unchanged.
            if (hasJournals || current.Balance != 0)
                return Result.Fail<AccountRoleDto>(Localizer["ChartOfAccountsRoleHasHistory"]).ToResultDto();

            // The old holder is cleared and saved before the target is updated, so the identifier
            // is never saved on both accounts at once.
            current.UpdateIdentifier(null);
            await AccountRepository.UpdateAsync(current, autoSave: true);
        }

        target.UpdateIdentifier(role.Identifier);
        await AccountRepository.UpdateAsync(target, autoSave: true);

        // The row is built from the tracked target, not re-read. HasJournals is queried afresh, so
        // it reflects the target's own postings.
        var row = new AccountRoleDto
        {
            Identifier = role.Identifier,
            Nature = role.Nature,
            IsSubLedgerParent = role.IsSubLedgerParent,
            AccountId = target.Id,
            AccountCode = target.Code,
            AccountEnglishName = target.EnglishName,
            AccountArabicName = target.ArabicName,
            AccountType = target.AccountType,
            HasJournals = await (await JournalRepository.GetQueryableAsync()).AnyAsync(j => j.AccountId == target.Id)
        };

        return Result.Ok(row).ToResultDto();
    }
}
