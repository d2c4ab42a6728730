/*
 * Handles permission-gated authoring of chart-of-accounts nodes. It reads the tree through
 * AccountTreeBuilder and lets callers create, update and delete individual nodes. Create and
 * update first trim and require the code and both names, then check code uniqueness, the enum
 * values and the parent's editability before anything is built or changed. Update also refuses
 * nodes under a sub-ledger root and consults AccountChangeGuard only when the nature or the parent
 * actually changes. Persistence is delegated to AccountManager, and every failure comes back as a
 * localized or forwarded ResultDto error.
 */
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Melteria.Shared.Application;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Account;

/// <summary>
/// Authoring-side chart-of-accounts operations. Unlike <see cref="AccountAppService"/>, this does
/// NOT auto-resolve or create accounts by identifier — converter-managed nodes are read-only here
/// and an account's hierarchy position is never derived from its name.
/// </summary>
public class AccountHierarchyAppService : GeneralLedgerAppService, IAccountHierarchyAppService
{
    private readonly AccountManager AccountManager;
    private readonly AccountChangeGuard ChangeGuard;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IRepository<CurrencyEntity, Guid> CurrencyRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public AccountHierarchyAppService(
        AccountManager accountManager,
        AccountChangeGuard changeGuard,
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<CurrencyEntity, Guid> currencyRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        AccountManager = accountManager;
        ChangeGuard = changeGuard;
        AccountRepository = accountRepository;
        CurrencyRepository = currencyRepository;
        Localizer = localizer;
    }

    [Authorize("GeneralLedger.ChartOfAccounts")]
    public async Task<ResultDto<AccountTreeDto>> GetTreeAsync()
    {
        // The whole tree is built from the account repository.
        var tree = await AccountTreeBuilder.BuildAsync(AccountRepository);
        // Recommended display depth; the tree itself is not truncated here.
        tree.MaxLevels = 5;
        return Result.Ok(tree).ToResultDto();
    }

    [Authorize("GeneralLedger.ChartOfAccounts.Create")]
    public async Task<ResultDto<AccountDto>> CreateNodeAsync(CreateAccountNodeInput input)
    {
        // Trimming first means whitespace-only input becomes empty and fails ValidateFields, and
        // stored values carry no surrounding spaces. A null input stays null.
        var code = input.Code?.Trim();
        var englishName = input.EnglishName?.Trim();
        var arabicName = input.ArabicName?.Trim();

        var fieldError = ValidateFields(code, englishName, arabicName);
        if (fieldError is not null)
            return Result.Fail<AccountDto>(fieldError).ToResultDto();

        // ValidateFields has already rejected a blank code, so the null-forgiving operator is
        // backed. A new node has no Id of its own to exclude from the check.
        if (await CodeExistsAsync(code!, null))
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsCodeAlreadyUsed"]).ToResultDto();

        // Enum.IsDefined rejects numbers cast into the enum that have no named member, such as
        // (AccountDefaultTypeEnum)99.
        if (!Enum.IsDefined(typeof(AccountDefaultTypeEnum), input.DefaultType))
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsNatureInvalid"]).ToResultDto();

        var accountType = input.AccountType;
        // With a parent, the input AccountType is ignored and the parent's type is used instead.
        // The input type is therefore validated only for root nodes.
        if (input.ParentId.HasValue)
        {
            // The chosen parent must be an editable structural node (not converter-managed).
            var parentResult = await ResolveEditableParentAsync(input.ParentId.Value);
            if (parentResult.IsFailed)
                return Result.Fail<AccountDto>(parentResult.Errors).ToResultDto();

            accountType = parentResult.Value.AccountType;
        }
        else if (!Enum.IsDefined(typeof(AccountTypeEnum), accountType))
        {
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsAccountTypeInvalid"]).ToResultDto();
        }

        // As in AccountAppService, the currency is whichever one the repository returns first.
        var currency = await CurrencyRepository.FirstOrDefaultAsync();
        if (currency is null)
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsNoCurrency"]).ToResultDto();

        var args = new CreateAccountArgs
        {
            Id = GuidGenerator.Create(),
            Code = code!,
            ParentId = input.ParentId,
            ArabicName = arabicName!,
            EnglishName = englishName!,
            DefaultType = input.DefaultType,
            AccountType = accountType,
            Balance = decimal.Zero,
            IsPostable = input.IsPostable,
            CurrencyCode = currency.Code,
            CurrencyId = currency.Id,
            CurrencyName = currency.Name
        };

        var entity = AccountEntity.Create(args);
        // Nodes authored here are never created as sub-ledger leaves.
        var created = await AccountManager.CreateAsync(entity, allowSubLedgerLeaf: false);
        if (created.IsFailed)
            return Result.Fail<AccountDto>(created.Errors).ToResultDto();

        return Result.Ok(created.Value.ToAccountDto()).ToResultDto();
    }

    [Authorize("GeneralLedger.ChartOfAccounts.Edit")]
    public async Task<ResultDto<AccountDto>> UpdateNodeAsync(Guid id, UpdateAccountNodeInput input)
    {
        var code = input.Code?.Trim();
        var englishName = input.EnglishName?.Trim();
        var arabicName = input.ArabicName?.Trim();

        var fieldError = ValidateFields(code, englishName, arabicName);
        if (fieldError is not null)
            return Result.Fail<AccountDto>(fieldError).ToResultDto();

        // A missing id gives a localized not-found failure.
        var entity = await AccountRepository.FindAsync(id);
        if (entity is null)
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsAccountNotFound"]).ToResultDto();

        // Domain guard: a converter-managed node is read-only — never editable, moved, or
        // nature-changeable, regardless of who calls this.
        var subLedgerRootIds = await AccountTreeBuilder.GetSubLedgerRootIdsAsync(AccountRepository);
        if (await AccountTreeBuilder.IsUnderSubLedgerAsync(AccountRepository, entity, subLedgerRootIds, false))
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsAutoGeneratedNotEditable"]).ToResultDto();

        // Passing the entity's own Id means a node that keeps its current code does not collide
        // with itself.
        if (await CodeExistsAsync(code!, entity.Id))
            return Result.Fail<AccountDto>(Localizer["ChartOfAccountsCodeAlreadyUsed"]).ToResultDto();

        // The nature checks run only when the nature changes, so an unchanged DefaultType skips
        // both the enum check and ChangeGuard.
        if (input.DefaultType != entity.DefaultType)
        {
            if (!Enum.IsDefined(typeof(AccountDefaultTypeEnum), input.DefaultType))
                return Result.Fail<AccountDto>(Localizer["ChartOfAccountsNatureInvalid"]).ToResultDto();

            var natureResult = await ChangeGuard.ValidateNatureChangeAsync(entity, input.DefaultType);
            if (natureResult.IsFailed)
                return Result.Fail<AccountDto>(natureResult.Errors).ToResultDto();
        }

        // Moving a node to the root (ParentId null) skips the editability check, but
        // ValidateMoveAsync still runs.
        if (input.ParentId != entity.ParentId)
        {
            // The new parent (when not becoming the root) must be editable, so a node can't be
            // moved under a converter-managed (auto-generated) chain.
            if (input.ParentId.HasValue)
            {
                var parentResult = await ResolveEditableParentAsync(input.ParentId.Value);
                if (parentResult.IsFailed)
                    return Result.Fail<AccountDto>(parentResult.Errors).ToResultDto();
            }

            var moveResult = await ChangeGuard.ValidateMoveAsync(entity, input.ParentId);
            if (moveResult.IsFailed)
                return Result.Fail<AccountDto>(moveResult.Errors).ToResultDto();
        }

        // Every check comes before this first change to the entity. The postable flag travels with
        // the same hierarchy update.
        entity.SetPostable(input.IsPostable);
        var updated = await AccountManager.UpdateHierarchyNodeAsync(
            entity, code!, englishName!, arabicName!, input.DefaultType, input.ParentId);

        if (updated.IsFailed)
            return Result.Fail<AccountDto>(updated.Errors).ToResultDto();

        return Result.Ok(updated.Value.ToAccountDto()).ToResultDto();
    }

    [Authorize("GeneralLedger.ChartOfAccounts.Delete")]
    public async Task<ResultDto> DeleteNodeAsync(Guid id)
    {
        // A failure is returned as a failed ResultDto, unlike AccountAppService.DeleteAsync, which
        // throws.
        var deleted = await AccountManager.DeleteAsync(id);
        return deleted.IsFailed
            ? Result.Fail(deleted.Errors).ToResultDto()
            : Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Returns only the first failing message, checked in the order code, English name, Arabic
    /// name, or null when all three are present. For example, code "A1" with blank English and
    /// Arabic names yields only the English-name message.
    /// </summary>
    private string? ValidateFields(string? code, string? englishName, string? arabicName)
    {
        if (string.IsNullOrWhiteSpace(code))
            return Localizer["ChartOfAccountsCodeRequired"];
        if (string.IsNullOrWhiteSpace(englishName))
            return Localizer["ChartOfAccountsEnglishNameRequired"];
        if (string.IsNullOrWhiteSpace(arabicName))
            return Localizer["ChartOfAccountsArabicNameRequired"];
        return null;
    }

    /// <summary>
    /// Code uniqueness check, scoped to the editable structural tree. Accounts placed directly
    /// under a sub-ledger root are converter-managed and may carry any source code incidentally,
    /// so a match there is ignored; a code blocks only when an editable account already owns it.
    /// </summary>
    private async Task<bool> CodeExistsAsync(string code, Guid? excludeId)
    {
        // Both sides are lowercased, so "CASH-01" and "cash-01" collide. Root accounts (ParentId
        // null) are always compared. Only the direct parent is tested against the sub-ledger
        // roots.
        var normalized = code.ToLower();
        var subLedgerRootIds = await AccountTreeBuilder.GetSubLedgerRootIdsAsync(AccountRepository);

        var query = (await AccountRepository.GetQueryableAsync())
            .Where(a => a.Code.ToLower() == normalized)
            .Where(a => a.ParentId == null || !subLedgerRootIds.Contains(a.ParentId.Value));

        if (excludeId.HasValue)
            query = query.Where(a => a.Id != excludeId.Value);

        return await query.AnyAsync();
    }

    /// <summary>
    /// Resolves the chosen parent account and verifies it is an editable structural node.
    /// Rejects converter-managed nodes (anything under a sub-ledger root), so the tree can't
    /// re-form a column-driven position by being parented under an auto-generated chain.
    /// </summary>
    private async Task<Result<AccountEntity>> ResolveEditableParentAsync(Guid parentId)
    {
        // A missing parent and a parent under a sub-ledger root get different localized messages.
        var parent = await AccountRepository.FindAsync(parentId);
        if (parent is null)
            return Result.Fail<AccountEntity>(Localizer["ChartOfAccountsParentNotFound"]);

        var subLedgerRootIds = await AccountTreeBuilder.GetSubLedgerRootIdsAsync(AccountRepository);
        if (await AccountTreeBuilder.IsUnderSubLedgerAsync(AccountRepository, parent, subLedgerRootIds, true))
            return Result.Fail<AccountEntity>(Localizer["ChartOfAccountsParentIsAutoGenerated"]);

        return Result.Ok(parent);
    }
}
