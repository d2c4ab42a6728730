/*
 * Fills in branch, service month and party on a batch of journal legs in place, in the fixed order
 * StampAsync sets. Legs that point to an original journal first take over its dimensions. Legs
 * still lacking a party then get one derived from their account's parent in the account tree.
 * Branchless legs finally receive the head-office branch from settings, and legs flagged
 * KeepDimensions are skipped by all three steps.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace RenneVel.GeneralLedger.Journal;

/// <summary>
/// Stamps the reporting dimensions onto legs before validation: legs that reverse an original
/// take over its branch, service month and party; party derivation from a party-account leg's
/// account-tree parent (PatientAccount→Patient, InsurerReceivable→Insurer, …); legs still
/// without a branch get the head-office branch.
/// </summary>
public class JournalDimensionStamper : ITransientDependency
{
    /// <summary>BusinessException code thrown when a leg requires its own branch but has none.</summary>
    public const string BranchRequiredErrorCode = "GeneralLedger:JournalBranchRequired";

    private readonly IRepository<JournalEntity, Guid> _journalRepository;
    private readonly IRepository<GeneralLedger.Account.AccountEntity, Guid> _accountRepository;
    private readonly ISettingProvider _settingProvider;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<JournalDimensionStamper> _logger;

    public JournalDimensionStamper(
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<GeneralLedger.Account.AccountEntity, Guid> accountRepository,
        ISettingProvider settingProvider,
        ICurrentTenant currentTenant,
        ILogger<JournalDimensionStamper> logger)
    {
        _journalRepository = journalRepository;
        _accountRepository = accountRepository;
        _settingProvider = settingProvider;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task StampAsync(List<CreateJournalDto> legs)
    {
        // Clients send Guid.Empty for unset; treat Empty == absent.
        foreach (var leg in legs)
        {
            // Clearing an empty party id also clears its type, so the later steps see the leg as
            // having no party and may copy or derive one.
            if (leg.BranchId == Guid.Empty) leg.BranchId = null;
            if (leg.PartyId == Guid.Empty) { leg.PartyId = null; leg.PartyType = null; }
        }

        // Copying runs before derivation so an inherited party is not replaced by a derived one,
        // and the head-office rule runs last so only legs still branchless after copying fall back
        // to it.
        await CopyFromOriginalsAsync(legs);
        await DerivePartiesAsync(legs);
        await ApplyHeadOfficeRuleAsync(legs);
    }

    /// <summary>The head-office branch id from the settings,
    /// null when unset, empty or unparseable (then the head-office rule is a no-op).</summary>
    public async Task<Guid?> GetHeadOfficeBranchIdAsync()
    {
        var raw = await _settingProvider.GetOrNullAsync("GeneralLedger.HeadOfficeBranchId");
        // A null setting also fails TryParse, so unset and malformed values both give null, and a
        // parsed empty Guid is rejected as well.
        return Guid.TryParse(raw, out var id) && id != Guid.Empty ? id : null;
    }

    /// <summary>Reverse/CQRS copy: the original's branch is taken over; the service month and
    /// the party inherit from the original when not given.</summary>
    private async Task CopyFromOriginalsAsync(List<CreateJournalDto> legs)
    {
        // Distinct lets several legs that reverse the same original share one lookup.
        var originalIds = legs.Where(x => x.OriginalJournalId.HasValue && !x.KeepDimensions)
            .Select(x => x.OriginalJournalId!.Value).Distinct().ToList();
        if (originalIds.Count == 0) return;
        var originals = (await _journalRepository.GetListAsync(x => originalIds.Contains(x.Id)))
            .ToDictionary(x => x.Id);

        foreach (var leg in legs.Where(x => x.OriginalJournalId.HasValue && !x.KeepDimensions))
        {
            // An original id with no matching journal leaves the leg untouched.
            if (!originals.TryGetValue(leg.OriginalJournalId!.Value, out var original)) continue;
            // The original's branch overrides any branch the leg already has, while the service
            // month only fills a gap: a leg that already has one keeps it.
            if (original.BranchId.HasValue && original.BranchId != Guid.Empty) leg.BranchId = original.BranchId;
            leg.ServiceMonth ??= original.ServiceMonth;
            // Copy the party from the original when it was posted on the same account.
            if (!leg.PartyType.HasValue && original.PartyType.HasValue && original.AccountId == leg.AccountId)
            {
                // The party is copied as a type and id pair, and only onto a leg with no party
                // type yet; a leg on another account keeps none here and may get one derived next.
                leg.PartyType = original.PartyType;
                leg.PartyId = original.PartyId;
            }
        }
    }

    /// <summary>Legs still without a branch are posted to the head-office branch; a leg that
    /// requires its own branch is rejected with the require-branch error instead.</summary>
    private async Task ApplyHeadOfficeRuleAsync(List<CreateJournalDto> legs)
    {
        // Skips reading settings when no leg still needs a branch.
        if (legs.All(x => x.BranchId.HasValue || x.KeepDimensions)) return;
        var headOfficeBranchId = await GetHeadOfficeBranchIdAsync();
        // Without a configured head-office branch, branchless legs stay without a branch and no
        // leg is rejected.
        if (!headOfficeBranchId.HasValue) return;
        foreach (var leg in legs.Where(x => !x.BranchId.HasValue && !x.KeepDimensions))
        {
            // A RequireBranch leg aborts the whole batch with a business exception carrying its
            // reference id, or an empty string when it has none.
            if (leg.RequireBranch)
                throw new Volo.Abp.BusinessException(BranchRequiredErrorCode, logLevel: LogLevel.Warning)
                    .WithData("referenceId", leg.ReferenceId ?? string.Empty);
            // UseHeadOfficeBranch only silences the warning; the branch is assigned either way.
            if (!leg.UseHeadOfficeBranch)
                _logger.LogWarning(
                    "Journal leg without a branch posted to the head-office branch. Tenant {TenantId}, reference {ReferenceId}",
                    _currentTenant.Id, leg.ReferenceId);
            leg.BranchId = headOfficeBranchId.Value;
        }
    }

    /// <summary>Account-tree parent identifiers and the party type of their child accounts.</summary>
    private static readonly Dictionary<string, JournalPartyType> PartyByParentIdentifier = new()
    {
        ["PatientAccount"] = JournalPartyType.Patient,
        ["InsurerReceivable"] = JournalPartyType.Insurer,
        ["TradePayables"] = JournalPartyType.Vendor,
        ["PerformingPhysicianAccount"] = JournalPartyType.Physician,
        ["ReferringPhysicianAccount"] = JournalPartyType.Physician,
    };

    /// <summary>
    /// Legs whose account has no parent, an unmapped parent, or an identifier that is not a
    /// non-empty Guid are left without a party.
    /// </summary>
    private async Task DerivePartiesAsync(List<CreateJournalDto> legs)
    {
        var accountIds = legs.Where(x => x.PartyType == null && x.PartyId == null && !x.KeepDimensions)
            .Select(x => x.AccountId).Distinct().ToList();
        if (accountIds.Count == 0) return;

        // Look up each such account's parent row (one batch query) and match the parent's
        // identifier; the account's own identifier is the party id.
        var accounts = await _accountRepository.GetListAsync(x => accountIds.Contains(x.Id) && x.ParentId != null);
        var parentIds = accounts.Select(x => x.ParentId!.Value).Distinct().ToList();
        if (parentIds.Count == 0) return;
        var parentIdentifier = (await _accountRepository.GetListAsync(x => parentIds.Contains(x.Id)))
            .ToDictionary(x => x.Id, x => x.Identifier);

        var deriveFromAccount = new Dictionary<Guid, (JournalPartyType Type, Guid PartyId)>();
        foreach (var account in accounts)
        {
            // Example: a parent identified as PerformingPhysicianAccount and a child identifier
            // that parses as a non-empty Guid yield party type Physician, with that Guid as the
            // party id.
            if (parentIdentifier.TryGetValue(account.ParentId!.Value, out var parent)
                && parent != null
                && PartyByParentIdentifier.TryGetValue(parent, out var partyType)
                && Guid.TryParse(account.Identifier, out var partyId)
                && partyId != Guid.Empty)
                deriveFromAccount[account.Id] = (partyType, partyId);
        }

        // This filter repeats the one used to collect account ids, so every leg here had its
        // account included in the lookup.
        foreach (var leg in legs.Where(x => x.PartyType == null && x.PartyId == null && !x.KeepDimensions))
        {
            if (deriveFromAccount.TryGetValue(leg.AccountId, out var party))
            {
                leg.PartyType = party.Type;
                leg.PartyId = party.PartyId;
            }
        }
    }
}
