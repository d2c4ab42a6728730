/*
 * Holds one group's key and net amount for opening balances; it has only settable properties and
 * no logic.
 */
using RenneVel.GeneralLedger.Journal;
using System;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>
/// Net balance grouped by (account, branch, party).
/// </summary>
public sealed class LedgerGroupNet
{
    public Guid AccountId { get; set; }
    /// <summary>
    /// The branch and party keys are nullable, so a group may have no branch or party.
    /// </summary>
    public Guid? BranchId { get; set; }
    public JournalPartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public decimal Net { get; set; }
}
