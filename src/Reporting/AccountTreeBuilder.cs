/*
 * Reads the accounts as untracked rows and assembles them into an ordered tree of report nodes,
 * folding the direct children of each subledger root into a count and rounded balance on that
 * root's node. BuildAsync fetches the subledger root ids first, because both of its account
 * queries filter on them. After nodes are linked to their parents, AssignLevels sorts each level
 * by code, sets levels and counts the nodes. The other helpers climb an ancestor chain or gather
 * descendants level by level, and both stop after MaxDepth steps.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Posting;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

public static class AccountTreeBuilder
{
    /// <summary>
    /// GetSubLedgerRootIdsAsync matches accounts against this array only, so actor roots are not
    /// treated as subledger roots by BuildAsync.
    /// </summary>
    public static readonly string[] SubLedgerRootIdentifiers = [..PostingPartyLeaves.RoleIdentifiers, "PatientBalanceLiability"];

    public static readonly string[] ActorAccountRootIdentifiers = ["ReceptionistAccount", "BranchAccount"];

    // Cycle guard for recursive walks over the hierarchy.
    private const int MaxDepth = 32;

    /// <summary>
    /// Null always gives false; this test is wider than GetSubLedgerRootIdsAsync because it also
    /// accepts the actor identifiers.
    /// </summary>
    public static bool IsSubLedgerImportRoot(string? identifier) =>
        identifier is not null && (SubLedgerRootIdentifiers.Contains(identifier) || ActorAccountRootIdentifiers.Contains(identifier));

    /// <summary>
    /// The array Contains becomes an SQL IN list, so accounts with a null identifier never match;
    /// the order of the returned ids is not set.
    /// </summary>
    public static async Task<List<Guid>> GetActorAccountRootIdsAsync(IRepository<AccountEntity, Guid> accountRepository) =>
        await (await accountRepository.GetQueryableAsync())
            .AsNoTracking()
            .Where(a => ActorAccountRootIdentifiers.Contains(a.Identifier))
            .Select(a => a.Id)
            .ToListAsync();

    public static async Task<List<Guid>> GetSubLedgerRootIdsAsync(IRepository<AccountEntity, Guid> accountRepository) =>
        await (await accountRepository.GetQueryableAsync())
            .AsNoTracking()
            .Where(a => SubLedgerRootIdentifiers.Contains(a.Identifier!))
            .Select(a => a.Id)
            .ToListAsync();

    // Identifier-agnostic subledger test: the account is, or is nested under, one of the
    // given root ids.
    public static async Task<bool> IsUnderSubLedgerAsync(
        IRepository<AccountEntity, Guid> accountRepository,
        AccountEntity account,
        List<Guid> subLedgerRootIds,
        bool includeSelf = false)
    {
        // With includeSelf false, a root account only counts if one of its ancestors is also a
        // root.
        if (includeSelf && subLedgerRootIds.Contains(account.Id))
        {
            return true;
        }

        var parentId = account.ParentId;
        // Each step tests the parent id before loading it, so a root parent needs no lookup.
        // Example: account → A → R with R a root: depth 0 tests A, loads A and moves to R; depth 1
        // tests R and returns true.
        for (var depth = 0; parentId.HasValue && depth < MaxDepth; depth++)
        {
            if (subLedgerRootIds.Contains(parentId.Value))
            {
                return true;
            }

            // One lookup per level; a ParentId that points at no row ends the walk with false.
            var parent = await accountRepository.FindAsync(parentId.Value);
            if (parent is null)
            {
                return false;
            }

            parentId = parent.ParentId;
        }

        return false;
    }

    // Breadth-first descendants of a node, level cap guarding against hierarchy cycles.
    public static async Task<List<Guid>> GetSubtreeAccountIdsAsync(
        IRepository<AccountEntity, Guid> accountRepository,
        Guid rootId,
        bool includeRoot = true)
    {
        var query = (await accountRepository.GetQueryableAsync()).AsNoTracking();
        var collected = new List<Guid>();
        if (includeRoot)
        {
            collected.Add(rootId);
        }

        var frontier = new List<Guid> { rootId };
        // Each pass loads the children of the whole frontier in one query. Example: R has children
        // A and B, and A has child C: pass 0 collects A and B, pass 1 collects C, and pass 2 finds
        // none and breaks.
        for (var depth = 0; frontier.Count > 0 && depth < MaxDepth; depth++)
        {
            var children = await query
                .Where(a => a.ParentId.HasValue && frontier.Contains(a.ParentId.Value))
                .Select(a => a.Id)
                .ToListAsync();
            if (children.Count == 0)
            {
                break;
            }

            collected.AddRange(children);
            frontier = children;
        }

        return collected;
    }

    /// <summary>
    /// Pre-order: each node precedes its children in their current order, so running it after
    /// BuildAsync yields code order.
    /// </summary>
    public static void Flatten(AccountTreeNodeDto node, List<AccountTreeNodeDto> target)
    {
        target.Add(node);
        foreach (var child in node.Children)
        {
            Flatten(child, target);
        }
    }

    public static async Task<AccountTreeDto> BuildAsync(IRepository<AccountEntity, Guid> accountRepository)
    {
        var query = (await accountRepository.GetQueryableAsync()).AsNoTracking();

        var subLedgerRootIds = await GetSubLedgerRootIdsAsync(accountRepository);

        // Direct children of subledger roots are not listed; their parent carries
        // their count and total balance instead.
        var subAccounts = await query
            .Where(a => a.ParentId == null || !subLedgerRootIds.Contains(a.ParentId.Value))
            .ToListAsync();

        // Each group covers only the direct children of one root, not deeper descendants.
        var hiddenSummaries = await query
            .Where(a => a.ParentId != null && subLedgerRootIds.Contains(a.ParentId.Value))
            .GroupBy(a => a.ParentId!.Value)
            .Select(g => new
            {
                ParentId = g.Key,
                Count = g.Count(),
                Balance = g.Sum(x => x.Balance)
            })
            .ToListAsync();

        // IsSystemAccount is true for any non-null identifier; balances are rounded to five
        // decimals.
        var nodes = subAccounts.ToDictionary(
            a => a.Id,
            a => new AccountTreeNodeDto
            {
                AccountId = a.Id,
                ParentId = a.ParentId,
                Code = a.Code,
                EnglishName = a.EnglishName,
                ArabicName = a.ArabicName,
                AccountType = a.AccountType,
                DefaultType = a.DefaultType,
                Balance = decimal.Round(a.Balance, 5),
                IsSystemAccount = a.Identifier is not null,
                IsSubLedgerRoot = subLedgerRootIds.Contains(a.Id),
                IsActorAccountRoot = a.Identifier is not null && ActorAccountRootIdentifiers.Contains(a.Identifier),
                IsPostable = a.IsPostable,
                Depth = a.Depth
            });

        foreach (var summary in hiddenSummaries)
        {
            // A root that is itself a direct child of another root is absent from nodes, so its
            // summary is dropped here.
            if (!nodes.TryGetValue(summary.ParentId, out var parent))
            {
                continue;
            }

            parent.HiddenSubAccountCount = summary.Count;
            parent.HiddenSubAccountsBalance = decimal.Round(summary.Balance, 5);
        }

        var roots = new List<AccountTreeNodeDto>();
        foreach (var a in subAccounts)
        {
            var node = nodes[a.Id];
            if (a.ParentId is null)
            {
                roots.Add(node);
                continue;
            }

            // Accounts whose parent is missing from nodes, such as children of hidden accounts,
            // are left out of the tree.
            if (!nodes.TryGetValue(a.ParentId.Value, out var parentNode))
            {
                continue;
            }

            node.ParentCode = parentNode.Code;
            parentNode.Children.Add(node);
        }

        // Top-level roots are ordered by account type, then by code; children are
        // ordered by code in AssignLevels.
        roots = roots
            .OrderBy(r => r.AccountType)
            .ThenBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // AccountCount counts only nodes reachable from roots, while HiddenSubAccountCount also
        // sums summaries dropped above.
        var accountCount = roots.Sum(root => AssignLevels(root, level: 0));

        return new AccountTreeDto
        {
            Roots = roots,
            AccountCount = accountCount,
            HiddenSubAccountCount = hiddenSummaries.Sum(s => s.Count)
        };
    }

    /// <summary>
    /// Returns the size of the subtree including the node. Example: a node with two leaf children
    /// returns 1 + 1 + 1 = 3, with levels 0, 1 and 1.
    /// </summary>
    private static int AssignLevels(AccountTreeNodeDto node, int level)
    {
        node.Level = level;
        node.Children = node.Children
            .OrderBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var count = 1;
        foreach (var child in node.Children)
        {
            count += AssignLevels(child, level + 1);
        }

        return count;
    }
}
