/*
 * Queries the journal ledger for the patient account subtree up to a cutoff day.
 * GetPatientSubtreeParentIdsAsync walks the account tree from the accounts carrying a patient role
 * identifier and collects those roots plus every descendant that has children. InSubtree and
 * IsInSubtree then treat an account as patient-scoped when its own id or its parent's id is in
 * that set. ZeroingGroups and PatientNetPerAccount return queries that are not executed here; both
 * keep journals dated before CutoffExclusive and sum debit minus credit. PatientTotalsAsync
 * executes the per-account query twice to split positive from negative nets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>
/// Shared ledger query semantics for the cutover subsystem, mirroring exactly how
/// <c>TrialBalanceReportService.GetForDateAsync</c> builds its CTE: date range on
/// <c>RequestDate</c>, exclusion of one clearing account, and per-account net as
/// <c>SUM(Debit) − SUM(Credit)</c>.
/// </summary>
public static class CutoverLedgerQueries
{
    /// <summary>
    /// Caps the number of levels GetPatientSubtreeParentIdsAsync descends below the roots, so a
    /// very deep or malformed tree still ends the loop.
    /// </summary>
    private const int MaxDepth = 32;

    /// <summary>
    /// Exclusive upper bound for the calendar date <paramref name="cutoffDate"/>.
    /// Midnight-based, so it must only be used for DATE-ONLY cutoffs (both the
    /// BalancePoint and the ceiling shield normalize the supplied value to
    /// midnight, making a "<c>cutoffDate</c>" that is really a date-time impossible
    /// in production).
    /// </summary>
    public static DateTime CutoffExclusive(DateTime cutoffDate) => cutoffDate.Date.AddDays(1);

    /// <summary>
    /// Accounts in the subtree of the given parents: ids in the set, or direct
    /// children of a member (matches the recursive-CTE expansion).
    /// </summary>
    public static IQueryable<AccountEntity> InSubtree(IQueryable<AccountEntity> accounts, List<Guid> parentIds)
    {
        // Matches only one level below each listed id, so it covers a whole subtree only when
        // parentIds already holds every intermediate parent, as GetPatientSubtreeParentIdsAsync
        // supplies. An empty list matches no account.
        return accounts.Where(a => parentIds.Contains(a.Id) || (a.ParentId != null && parentIds.Contains(a.ParentId.Value)));
    }

    /// <summary>
    /// In-memory form of the same one-level rule as InSubtree, for accounts already loaded.
    /// </summary>
    public static bool IsInSubtree(AccountEntity account, ICollection<Guid> parentIds)
    {
        return parentIds.Contains(account.Id) || (account.ParentId.HasValue && parentIds.Contains(account.ParentId.Value));
    }

    /// <summary>
    /// Breakdown per (account × branch × party) of every journal row BEFORE the
    /// cutoff EXCEPT rows posted to the opening-balance clearing account — the
    /// rows whose suspense nets are the live source of the zeroing-adjustment
    /// amounts. Used as both the snapshot rows of a pending
    /// <see cref="OpeningBalanceAdjustmentEntity"/> and the recompute source of a
    /// never-confirmed zeroing adjustment.
    /// </summary>
    public static IQueryable<LedgerGroupNet> ZeroingGroups(
        IQueryable<JournalEntity> journals,
        IQueryable<AccountEntity> accounts,
        DateTime cutoffDate,
        List<Guid> patientParentIds,
        Guid clearingAccountId)
    {
        // Any time on the cutoff day becomes midnight of the next day, so every row of the cutoff
        // day itself is included.
        var cutoffExclusive = CutoffExclusive(cutoffDate);
        // The subtree query is nested into the journal filter through Any, so it runs inside the
        // same database query rather than being loaded first.
        var subtree = InSubtree(accounts, patientParentIds);
        // The clearing account is excluded here as in PatientNetPerAccount. A group whose
        // debits of 100 are offset by credits of 100 nets to zero and is dropped by the final
        // filter.
        return journals
            .Where(j => j.RequestDate < cutoffExclusive
                        && j.AccountId != clearingAccountId
                        && subtree.Any(a => a.Id == j.AccountId))
            .GroupBy(j => new { j.AccountId, j.BranchId, j.PartyType, j.PartyId })
            .Select(g => new LedgerGroupNet
            {
                AccountId = g.Key.AccountId,
                BranchId = g.Key.BranchId,
                PartyType = g.Key.PartyType,
                PartyId = g.Key.PartyId,
                Net = g.Sum(x => x.Debit - x.Credit)
            })
            // Parity with the TB report (it sums per account and keeps net <> 0
            // AFTER the per-account SUM, which equals the per-group net here).
            .Where(x => x.Net != 0);
    }

    /// <summary>
    /// Per-account net of the patient subtree, PRE-cutoff with the clearing
    /// account excluded — the distribution behind the fixed <c>m</c>. Pre-cutoff
    /// patient subtree nets are unsettled (post-cutoff settlement does not change
    /// them), so this is re-evaluable at one instant. Remains correct even after
    /// the clearing account's original pair closes out.
    /// </summary>
    public static IQueryable<decimal> PatientNetPerAccount(
        IQueryable<JournalEntity> journals,
        IQueryable<AccountEntity> accounts,
        DateTime cutoffDate,
        List<Guid> patientParentIds,
        Guid clearingAccountId)
    {
        // Like ZeroingGroups, this leaves out clearing-account rows even if that account lies in
        // the subtree; unlike it, this keeps accounts whose net is zero.
        var cutoffExclusive = CutoffExclusive(cutoffDate);
        var subtree = InSubtree(accounts, patientParentIds);
        // Yields bare nets with no account id, one per account that has journal rows before the
        // cutoff.
        return journals
            .Where(j => j.RequestDate < cutoffExclusive
                        && j.AccountId != clearingAccountId
                        && subtree.Any(a => a.Id == j.AccountId))
            .GroupBy(j => j.AccountId)
            .Select(g => g.Sum(x => x.Debit - x.Credit));
    }

    /// <summary>
    /// Aggregate patient receivable (Σ of positive per-account nets) and
    /// patient-advance liability (negated Σ of negative per-account nets) from
    /// the same per-account query the gate, the pending rows, and the defer
    /// recompute use.
    /// </summary>
    public static async Task<(decimal receivable, decimal liability)> PatientTotalsAsync(
        IQueryable<JournalEntity> journals,
        IQueryable<AccountEntity> accounts,
        DateTime cutoffDate,
        List<Guid> patientParentIds,
        Guid clearingAccountId,
        IAsyncQueryableExecuter executer)
    {
        // With no patient parents nothing can match, so both totals are returned without querying.
        if (patientParentIds.Count == 0)
        {
            return (0m, 0m);
        }
        var perAccount = PatientNetPerAccount(journals, accounts, cutoffDate, patientParentIds, clearingAccountId);
        // Each SumAsync is a separate round trip. For account nets 50, -20, 30 and -5, receivable
        // is 80 and credit is -25.
        var receivable = await executer.SumAsync(perAccount.Where(x => x > 0));
        var credit = await executer.SumAsync(perAccount.Where(x => x < 0));
        // Credit is negated so the liability is positive; the example above returns 80 and 25.
        return (receivable, -credit);
    }

    /// <summary>
    /// Well-known patient role identifiers; the subtree of these roots
    /// is the patient-account optional scope. Never matches a configured ancestor.
    /// </summary>
    public static readonly string[] PatientRoleIdentifiers =
    {
        "PatientAccount",
        "PatientBalanceLiability",
        "PatientAdvances"
    };

    /// <summary>Containment graph → transitive closure from the patient roots, as a recursive CTE would mine it.</summary>
    public static async Task<List<Guid>> GetPatientSubtreeParentIdsAsync(IQueryable<AccountEntity> accounts, IAsyncQueryableExecuter executer)
    {
        // Roots are kept even when they have no children, so InSubtree still matches the root
        // account itself.
        var roots = await executer.ToListAsync(accounts.Where(a => PatientRoleIdentifiers.Contains(a.Identifier)).Select(a => a.Id));
        // The set holds every id found so far; HashSet.Add returns false for an id already
        // present.
        var all = new HashSet<Guid>(roots);
        var level = roots;
        for (var depth = 0; depth < MaxDepth && level.Count > 0; depth++)
        {
            // Selects the id of each child of the current level that itself has a child, so leaves
            // never enter the set. For root R, child C and leaf L, the first pass finds C, and the
            // second pass finds nothing below C.
            var next = await executer.ToListAsync(accounts.Where(gc => gc.ParentId != null && accounts.Any(c => c.Id == gc.ParentId && c.ParentId != null && level.Contains(c.ParentId.Value))).Select(gc => gc.ParentId!.Value).Distinct());
            // Only newly added ids form the next level, so a cycle or repeat stops the walk
            // instead of looping until MaxDepth.
            level = next.Where(all.Add).ToList();
        }
        return all.ToList();
    }
}
