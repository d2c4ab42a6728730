/*
 * Maps each ledger role that points at a per-party leaf account to its party type and to how that
 * leaf's identifier is spelled. The static table is the only source: Find returns a role's rule,
 * or null for an unknown role, and RoleIdentifiers lists the table's keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneVel.GeneralLedger.Journal;

namespace RenneVel.GeneralLedger.Posting;

/// <summary>
/// How a pointer-leaf role spells its party identifier on the ledger.
///
/// <para>The leaf code is two-part, <c>{Role}_{PartyId}</c>, unless the role is a
/// <see cref="LegacyBareIdentifier"/> one, which keeps the bare GUID.</para>
/// </summary>
public sealed record PostingPartyLeafRule(JournalPartyType? PartyType, bool LegacyBareIdentifier)
{
    /// <summary>
    /// For PatientAdvances the leaf is the role name, an underscore, then the hyphenated GUID,
    /// while for PatientAccount it is the GUID alone.
    /// </summary>
    public string LeafIdentifier(string roleIdentifier, Guid partyId)
        => LegacyBareIdentifier
            ? partyId.ToString("D")
            : $"{roleIdentifier}_{partyId:D}";
}

public static class PostingPartyLeaves
{
    /// <summary>
    /// The pointer-leaf roles, and how each one is spelled.
    /// </summary>
    private static readonly Dictionary<string, PostingPartyLeafRule> Rules = new()
    {
        ["PatientAccount"] = new(JournalPartyType.Patient, LegacyBareIdentifier: true),
        ["InsurerReceivable"] = new(JournalPartyType.Insurer, LegacyBareIdentifier: true),
        ["PerformingPhysicianAccount"] = new(JournalPartyType.Physician, LegacyBareIdentifier: true),

        ["ReferringPhysicianAccount"] = new(JournalPartyType.Physician, LegacyBareIdentifier: false),
        ["ContractPartyUnbilled"] = new(JournalPartyType.Insurer, LegacyBareIdentifier: false),
        ["CollectionsUnderSettlement"] = new(JournalPartyType.Insurer, LegacyBareIdentifier: false),
        ["DisputedDeductions"] = new(JournalPartyType.Insurer, LegacyBareIdentifier: false),
        ["PatientAdvances"] = new(JournalPartyType.Patient, LegacyBareIdentifier: false),

        ["LoansPayable"] = new(null, LegacyBareIdentifier: false),
        ["LeaseLiability"] = new(null, LegacyBareIdentifier: false)
    };

    /// <summary>
    /// Built once from the table when the type initializes; this works because static initializers
    /// run in text order and Rules is declared above.
    /// </summary>
    public static IReadOnlyList<string> RoleIdentifiers { get; } = Rules.Keys.ToList();

    /// <summary>
    /// Matching is case-sensitive under the default string comparer, and a null role throws; a
    /// known role with no party type still returns a rule.
    /// </summary>
    public static PostingPartyLeafRule? Find(string roleIdentifier)
        => Rules.TryGetValue(roleIdentifier, out var rule) ? rule : null;
}
