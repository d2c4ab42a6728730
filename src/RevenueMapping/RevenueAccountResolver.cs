/*
 * Picks the revenue account for an invoice line's insurer or patient leg, or a lab revenue
 * account, when the resolution setting is PerModalityGroup. Both resolve methods check that mode
 * first and return null when it is off. Every rejection logs and returns null instead of throwing.
 * The lab lookup requires a postable account that is not an anchor and shares the revenue anchor's
 * root. The group lookup reads the mapping row and checks only that the chosen account is
 * postable.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace RenneVel.GeneralLedger.RevenueMapping;

/// <summary>
/// Resolves the per-modality-group revenue account. The setting
/// <c>GeneralLedger.RevenueAccountResolution</c> selects the mode: absent or
/// <c>RoleBased</c> keeps the single <c>RevenueAccount</c> role; <c>PerModalityGroup</c>
/// resolves the insurer or patient leg of the invoice's modality group from
/// <see cref="RevenueAccountMapEntity"/>, falling back to the role on any miss.
/// </summary>
public class RevenueAccountResolver : IRevenueAccountResolver, ITransientDependency
{
    private readonly IRepository<RevenueAccountMapEntity, Guid> MapRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly ISettingProvider SettingProvider;
    private readonly ILogger<RevenueAccountResolver> Logger;

    public RevenueAccountResolver(
        IRepository<RevenueAccountMapEntity, Guid> mapRepository,
        IRepository<AccountEntity, Guid> accountRepository,
        ISettingProvider settingProvider,
        ILogger<RevenueAccountResolver> logger)
    {
        MapRepository = mapRepository;
        AccountRepository = accountRepository;
        SettingProvider = settingProvider;
        Logger = logger;
    }

    public async Task<bool> IsPerModalityGroupAsync()
    {
        var mode = await SettingProvider.GetOrNullAsync("GeneralLedger.RevenueAccountResolution");

        // Case-insensitive, so "permodalitygroup" also matches. A null setting or any other value
        // means role-based mode.
        return string.Equals(mode, "PerModalityGroup", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<string?> GetLabRevenueAccountCodeAsync()
    {
        if (!await IsPerModalityGroupAsync())
        {
            return null;
        }

        // Trimming before the empty check makes a whitespace-only setting behave like an unset one
        // and return null.
        var code = (await SettingProvider.GetOrNullAsync("GeneralLedger.LabRevenueAccountCode"))?.Trim();

        return string.IsNullOrEmpty(code) ? null : code;
    }

    public async Task<Guid?> ResolveLabAsync()
    {
        var code = await GetLabRevenueAccountCodeAsync();
        if (code == null)
        {
            return null;
        }

        // Looks the account up by its code, while the group path looks accounts up by Id.
        var account = await AccountRepository.FirstOrDefaultAsync(a => a.Code == code);
        if (account == null || !account.IsPostable)
        {
            Logger.LogError(
                "Lab revenue account {Code} is missing or not postable; falling back to the modality group resolution.",
                code);
            return null;
        }
        // These identifiers are rejected even when the account is postable and has a revenue type.
        if (account.Identifier == "UnearnedRevenue"
            || account.Identifier == "DiscountAccount")
        {
            Logger.LogError(
                "Lab revenue account {Code} is the {Identifier} anchor; falling back to the modality group resolution.",
                code, account.Identifier);
            return null;
        }
        var revenueAnchor = await AccountRepository
            .FirstOrDefaultAsync(a => a.Identifier == "RevenueAccount");
        // Compares roots only when the anchor exists and both RootIds are set. Otherwise it
        // accepts any Revenue-type account. For example, with no RevenueAccount anchor, a postable
        // Revenue account passes.
        var sameRoot = revenueAnchor != null && account.RootId != Guid.Empty && revenueAnchor.RootId != Guid.Empty
            ? account.RootId == revenueAnchor.RootId
            : account.AccountType == AccountTypeEnum.Revenue;
        if (!sameRoot)
        {
            Logger.LogError(
                "Lab revenue account {Code} is not in the revenue root of the {Anchor} account; falling back to the modality group resolution.",
                code, "RevenueAccount");
            return null;
        }

        return account.Id;
    }

    /// <summary>
    /// Returns null in every fallback case, so the caller must treat null as using the
    /// RevenueAccount role.
    /// </summary>
    public async Task<Guid?> ResolveAsync(Guid? modalityGroupId, bool isInsurer)
    {
        if (!await IsPerModalityGroupAsync())
        {
            return null;
        }

        // A null id and Guid.Empty are both treated as a line with no modality group.
        if (!modalityGroupId.HasValue || modalityGroupId == Guid.Empty)
        {
            Logger.LogWarning(
                "Revenue resolution is per modality group but the service line carries no modality group; falling back to the RevenueAccount role.");
            return null;
        }

        var map = await MapRepository.FirstOrDefaultAsync(x => x.ModalityGroupId == modalityGroupId.Value);
        if (map == null)
        {
            Logger.LogWarning(
                "No revenue account mapping for modality group {ModalityGroupId}; falling back to the RevenueAccount role.",
                modalityGroupId);
            return null;
        }

        // Guid.Empty marks an unset leg, so a mapping row can fill one leg and leave the other to
        // the fallback.
        var accountId = isInsurer ? map.InsurerRevenueAccountId : map.PatientRevenueAccountId;
        if (accountId == Guid.Empty)
        {
            Logger.LogWarning(
                "Revenue account mapping for modality group {ModalityGroupId} has no {Leg} account; falling back to the RevenueAccount role.",
                modalityGroupId, isInsurer ? "insurer" : "patient");
            return null;
        }

        // One query checks both existence and postability. Unlike the lab path, there is no anchor
        // or root check here.
        var exists = await AccountRepository.AnyAsync(a => a.Id == accountId && a.IsPostable);
        if (!exists)
        {
            Logger.LogWarning(
                "Revenue account {AccountId} mapped to modality group {ModalityGroupId} is missing or not postable; falling back to the RevenueAccount role.",
                accountId, modalityGroupId);
            return null;
        }

        return accountId;
    }
}
