/*
 * Turns parsed chart rows and a snapshot of the stored chart into one plan of accounts to create,
 * update or move, with keyed errors and warnings, and writes nothing. Build works in a fixed
 * order: it screens rows and old-code moves, checks role claims, and resolves every code's parent
 * over the union of file and stored codes. It then plans accounts shortest code first, so each
 * parent is planned before its children. PlanRelocation, PlanExisting and the inline creation
 * branch share plannedByCode, the rejected code set and the plan's issue list, so an earlier
 * refusal can refuse a later child. ReconcileHierarchy then recomputes depths from the finished
 * plan, and final passes report duplicate roles and stored role accounts the file leaves out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Reporting;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// The chart import's decision logic.
/// Pure transformation: rows + a resolved world view in, a plan out.
/// </summary>
public static class CoaImportPlanner
{
    /// <summary>
    /// Plans against CoaExistingChart.Empty, for callers that have no stored chart to compare with.
    /// </summary>
    public static CoaImportPlan Build(List<CoaParsedRow> rows, CoaImportInput input)
        => Build(rows, input, CoaExistingChart.Empty);

    public static CoaImportPlan Build(List<CoaParsedRow> rows, CoaImportInput input, CoaExistingChart existing)
    {
        // A null chart is treated as the empty one, so the lookups below never need a null check
        // on existing itself.
        existing ??= CoaExistingChart.Empty;
        // RowsRead counts every parsed row, including those refused below.
        var plan = new CoaImportPlan { RowsRead = rows.Count };

        // ===================================================================================================== 1
        // SELECTION — which rows take part at all, and the codes each one may point at.
        //
        // A row is refused when its code repeats in the file, it carries no name, or its code is held by more
        // than one account, by a sub-ledger account only, or by a park heading.
        // =====================================================================================================
        var byCode = new Dictionary<string, CoaParsedRow>(StringComparer.OrdinalIgnoreCase);
        // Holds codes refused anywhere in the build. Later passes skip any row whose code is in
        // this set, and its final count becomes RowsRejected.
        var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            // The first row with a code stays in byCode, but adding the code to rejected also
            // drops that first row from every later pass that checks rejected. Only the repeat row
            // gets the DuplicateCode issue.
            if (byCode.ContainsKey(row.Code))
            {
                // Ambiguous: the plan can no longer promise to create what the row asked for.
                plan.Issues.Add(Error(row, "DuplicateCode"));
                rejected.Add(row.Code);
                continue;
            }

            // A row needs at least one name. When a new account is planned, the missing name is
            // filled from the other one.
            if (string.IsNullOrWhiteSpace(row.ArabicName) && string.IsNullOrWhiteSpace(row.EnglishName))
            {
                plan.Issues.Add(Error(row, "MissingName"));
                rejected.Add(row.Code);
                continue;
            }

            // A code that belongs to more than one account cannot be matched with certainty: whatever the row
            // means, the file cannot say which account it means. Refuse rather than create a third.
            if (existing.AmbiguousCodes.Contains(row.Code))
            {
                plan.Issues.Add(Error(row, "AmbiguousExistingCode"));
                rejected.Add(row.Code);
                continue;
            }

            // A code that only a sub-ledger account holds cannot be taken by a row.
            if (!existing.ByCode.ContainsKey(row.Code) && existing.MachineCodes.Contains(row.Code))
            {
                plan.Issues.Add(Error(row, "CodeHeldBySubLedgerAccount"));
                rejected.Add(row.Code);
                continue;
            }

            if (existing.ParkRootCodes.Contains(row.Code))
            {
                // A park heading's code is never reused by a row.
                plan.Issues.Add(Error(row, "CodeHeldByParkHeading"));
                rejected.Add(row.Code);
                continue;
            }

            byCode[row.Code] = row;
        }

        // An old code may be named by only one row, and never by the account the row itself carries.
        var relocations = new Dictionary<string, (CoaParsedRow Row, CoaExistingAccount Current, string OldCode)>(StringComparer.OrdinalIgnoreCase);
        // Every old code claimed by a row, even when that row is refused afterwards. These codes
        // are later removed from wantedCodes and used to catch a move onto a code being vacated.
        var oldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // This pass reads byCode directly, so a row whose code was refused as a duplicate can
        // still claim an old code here. Section 3 skips such a row anyway.
        foreach (var row in byCode.Values)
        {
            if (string.IsNullOrWhiteSpace(row.OldCode))
            {
                continue;
            }

            // Old codes are trimmed before they are compared and looked up, while row codes are
            // used as they stand.
            var oldCode = row.OldCode.Trim();
            if (string.Equals(oldCode, row.Code, StringComparison.OrdinalIgnoreCase))
            {
                plan.Issues.Add(Error(row, "OldCodeSameAsCode"));
                rejected.Add(row.Code);
                continue;
            }

            // Compared case-insensitively. The first row to name an old code keeps it, and each
            // later row naming it is refused.
            if (!oldCodes.Add(oldCode))
            {
                plan.Issues.Add(Error(row, "DuplicateOldCode"));
                rejected.Add(row.Code);
                continue;
            }

            if (existing.AmbiguousCodes.Contains(oldCode))
            {
                plan.Issues.Add(Error(row, "AmbiguousExistingCode"));
                rejected.Add(row.Code);
                continue;
            }

            if (!existing.ByCode.TryGetValue(oldCode, out var current))
            {
                // A code reads as an old code only while the file still carries it through to somewhere else.
                // Re-importing a finished file leaves a pair behind where the old code no longer holds the account
                // it once named, and that pair must import again — so take it as a plain row once the account has
                // arrived where its new code asks, and keep refusing only when the account has not moved at all.
                if (existing.ByCode.TryGetValue(row.Code, out var arrived)
                    && arrived.Identifier != null
                    && (string.IsNullOrWhiteSpace(row.Identifier)
                        || string.Equals(arrived.Identifier, row.Identifier.Trim(), StringComparison.Ordinal)))
                {
                    // The row goes on as an ordinary update of the account now at its code. For
                    // example, a row 1201 with old code 1101 after a finished move: 1101 is gone
                    // and 1201 is stored with a role, so the row updates 1201. Its old code stays
                    // in oldCodes.
                    continue;
                }

                // The key tells whether the old code belongs to a sub-ledger account or to nothing
                // at all.
                plan.Issues.Add(Error(row, existing.MachineCodes.Contains(oldCode) ? "OldCodeIsSubLedgerAccount" : "OldCodeNotFound"));
                rejected.Add(row.Code);
                continue;
            }

            // An old code may move only an account that carries an identifier or that
            // ReferencedAccountIds lists. Any other stored account is refused.
            if (current.Identifier == null && !existing.ReferencedAccountIds.Contains(current.Id))
            {
                plan.Issues.Add(Error(row, "OldCodeNotRoleAccount"));
                rejected.Add(row.Code);
                continue;
            }

            // The move lands on the code the row gives; that code must not be taken yet.
            if (existing.ByCode.ContainsKey(row.Code))
            {
                plan.Issues.Add(Error(row, "RelocationCodeExists"));
                rejected.Add(row.Code);
                continue;
            }

            // Keyed by the new code, which section 3 looks up to route the row to PlanRelocation.
            relocations[row.Code] = (row, current, oldCode);
        }

        // A move whose new code is also named as some row's old code is refused. Its entry stays
        // in relocations, but section 3 skips it through rejected.
        foreach (var conflict in relocations.Values.Where(r => oldCodes.Contains(r.Row.Code)))
        {
            plan.Issues.Add(Error(conflict.Row, "OldCodeReused"));
            rejected.Add(conflict.Row.Code);
        }

        // A role stays with the account that holds it: a row may not claim a role held by an account under
        // another code unless that account is the one being relocated.
        var roleHolders = existing.ById.Values
            .Where(a => AccountRoleCatalog.Find(a.Identifier) != null)
            .GroupBy(a => a.Identifier, StringComparer.Ordinal)
            .Select(g => g.OrderBy(a => a.Code.Length).First())
            .ToDictionary(a => a.Identifier, a => a, StringComparer.Ordinal);
        // roleHolders maps each catalog-known role to one stored holder, choosing the shortest code
        // when several hold it (1101 over 110101). relocatedIds lists the accounts being
        // moved, which may carry their role to a new code.
        var relocatedIds = new HashSet<Guid>(relocations.Values.Select(r => r.Current.Id));

        foreach (var row in byCode.Values)
        {
            // Refused rows and rows naming no role are skipped. A role the catalog does not know
            // has no holder in roleHolders and passes at the next check.
            if (rejected.Contains(row.Code) || string.IsNullOrWhiteSpace(row.Identifier))
            {
                continue;
            }

            if (!roleHolders.TryGetValue(row.Identifier.Trim(), out var holder))
            {
                continue;
            }

            // Allowed when the row is the holder's own code, or when the holder is being moved by
            // a relocation.
            if (string.Equals(holder.Code, row.Code, StringComparison.OrdinalIgnoreCase) || relocatedIds.Contains(holder.Id))
            {
                continue;
            }

            plan.Issues.Add(Error(row, "RoleMoveNotAllowed"));
            rejected.Add(row.Code);
        }

        // Blank codes are dropped, and when several mappings share a trimmed code the first one
        // wins.
        var rootMappings = (input?.Roots ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.Code))
            .GroupBy(r => r.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Contra codes are trimmed and matched case-insensitively as prefixes by IsContra.
        var contraCodes = new HashSet<string>((input?.ContraCodes ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);

        // This is the file's own tree: what the chart would look like once both sides exist. Parent resolution
        // reads it so that a code being created right now can be the parent of the rows that name it.
        var wantedCodes = new HashSet<string>(byCode.Keys, StringComparer.OrdinalIgnoreCase);
        wantedCodes.UnionWith(existing.ByCode.Keys);
        // Codes being vacated by a move are removed, so no new code resolves one of them as its
        // parent.
        wantedCodes.ExceptWith(oldCodes);

        // ===================================================================================================== 2
        // PARENTS — resolved before anything is written so that a row can hang off an account created by another
        // row earlier in the same file.
        //
        // A code present in both the file and the database keeps the parent it already has. A new code is a root
        // when the file maps it as one, and otherwise hangs under the longest wanted code that prefixes it.
        // =====================================================================================================
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Runs over every byCode row, refused ones included. A refused code therefore still takes
        // part in prefix resolution, and its children are refused at ParentRejected instead of
        // landing under a shorter code.
        foreach (var row in byCode.Values)
        {
            // A stored code keeps its stored parent code in parentOf, and section 3 sends it to
            // PlanExisting.
            if (existing.ByCode.TryGetValue(row.Code, out var current))
            {
                parentOf[row.Code] = current.ParentCode;
                // The prefix parent is computed here only to compare with the stored parent. For
                // example, a stored 110101 under 1101, while the file also brings 11010, resolves
                // to 11010 and draws ParentKept.
                var resolved = rootMappings.ContainsKey(row.Code) ? null : FindPrefixParent(row.Code, wantedCodes);
                if (!string.Equals(resolved, current.ParentCode, StringComparison.OrdinalIgnoreCase)
                    && (resolved != null || rootMappings.ContainsKey(row.Code)))
                {
                    // Kept on purpose: an account already stored keeps its parent even where the file reads another.
                    plan.Issues.Add(Warning(row, "ParentKept"));
                }
                else if (current.ParentId == null
                    && rootMappings.TryGetValue(row.Code, out var mappedRoot)
                    && mappedRoot.AccountType != current.AccountType)
                {
                    // A stored root keeps its type; the file's mapping for it is ignored and reported.
                    plan.Issues.Add(Warning(row, "RootMappingIgnored"));
                }
                continue;
            }

            // A root-mapped code is a root even when a shorter wanted code prefixes it. Otherwise,
            // for example, 110101 with 1 and 1101 wanted hangs under 1101.
            parentOf[row.Code] = rootMappings.ContainsKey(row.Code) ? null : FindPrefixParent(row.Code, wantedCodes);
            // The code is neither mapped as a root nor prefixed by any wanted code, so there is
            // nowhere to place it.
            if (parentOf[row.Code] == null && !rootMappings.ContainsKey(row.Code))
            {
                plan.Issues.Add(Error(row, "UnmappedRoot"));
                rejected.Add(row.Code);
            }
        }

        // Codes that will gain at least one new child, read by ResolvePostable. The set is taken
        // now, so rows refused later in section 3 still count.
        var newChildParents = new HashSet<string>(
            byCode.Values.Where(r => !existing.ByCode.ContainsKey(r.Code) && !rejected.Contains(r.Code) && parentOf[r.Code] != null)
                .Select(r => parentOf[r.Code]), StringComparer.OrdinalIgnoreCase);

        // ===================================================================================================== 3
        // ACCOUNTS — rows walk in ascending length, so a parent is classified before any of its children.
        // =====================================================================================================
        var plannedByCode = new Dictionary<string, CoaPlannedAccount>(StringComparer.OrdinalIgnoreCase);

        // Sorted by length, then by ordinal code, for example 1, 11, 12, 1101. A prefix parent is
        // always shorter, so it has been planned or refused before its children.
        foreach (var row in byCode.Values
            .OrderBy(r => r.Code.Length)
            .ThenBy(r => r.Code, StringComparer.Ordinal))
        {
            if (rejected.Contains(row.Code))
            {
                continue;
            }

            // PlanRelocation returns null when it refuses the row, and it records the refusal
            // itself.
            if (relocations.TryGetValue(row.Code, out var relocation))
            {
                var planned = PlanRelocation(row, relocation.Current, relocation.OldCode, ParentCodeOf, rootMappings, existing, plannedByCode, newChildParents, plan, rejected);
                if (planned != null)
                {
                    plan.Accounts.Add(planned);
                    plannedByCode[row.Code] = planned;
                }
                continue;
            }

            var identifier = string.IsNullOrWhiteSpace(row.Identifier) ? null : row.Identifier.Trim();

            // A stored code is always planned here. PlanExisting may add issues but never adds the
            // code to rejected.
            if (existing.ByCode.TryGetValue(row.Code, out var present))
            {
                var planned = PlanExisting(row, present, identifier, newChildParents, plan);
                plan.Accounts.Add(planned);
                plannedByCode[row.Code] = planned;
                continue;
            }

            var parentCode = parentOf[row.Code];
            // The parent came earlier in this walk, so its refusal is already known here.
            if (parentCode != null && rejected.Contains(parentCode))
            {
                plan.Issues.Add(Error(row, "ParentRejected"));
                rejected.Add(row.Code);
                continue;
            }

            CoaExistingAccount existingParent = null;
            // A stored parent is read only when the parent isn't planned in this run. A planned
            // stored parent is reached through its Existing.
            if (parentCode != null && !plannedByCode.ContainsKey(parentCode))
            {
                existing.ByCode.TryGetValue(parentCode, out existingParent);
            }

            var plannedParent = parentCode != null && plannedByCode.TryGetValue(parentCode, out var stagedParent) ? stagedParent : null;

            // A planned stored parent's stored identifier comes first, then the planned
            // identifier, then the identifier of an unplanned stored parent.
            var parentIdentifier = plannedParent?.Existing?.Identifier ?? plannedParent?.Identifier ?? existingParent?.Identifier;
            // A new account may not sit under a sub-ledger import root, nor under a code that a
            // sub-ledger account holds.
            if ((parentIdentifier != null && IsSubLedgerParentIdentifier(parentIdentifier))
                || (parentCode != null && existing.MachineCodes.Contains(parentCode)))
            {
                plan.Issues.Add(Error(row, "ParentIsSubLedger"));
                rejected.Add(row.Code);
                continue;
            }

            // Walks up from the code itself through ParentCodeOf. A chain that reaches neither a
            // stored code nor a root mapping within 32 hops gives null.
            var section = ResolveSection(row.Code, ParentCodeOf, rootMappings, existing);
            if (section == null)
            {
                plan.Issues.Add(Error(row, "UnmappedRoot"));
                rejected.Add(row.Code);
                continue;
            }

            // A first estimate only. ReconcileHierarchy recomputes every depth once all accounts
            // are planned.
            var depth = plannedParent != null ? plannedParent.Depth + 1 : existingParent != null ? existingParent.Depth + 1 : 0;

            // Climbs at most 32 parents to the topmost code. For example, 110101 → 1101 → 11 → 1
            // gives root 1, and a code with no parent is its own root.
            var root = row.Code;
            var up = parentCode;
            for (var hop = 0; up != null && hop < 32; hop++)
            {
                root = up;
                up = ParentCodeOf(up);
            }

            // The nearest stored ancestor's normal balance, starting at the parent. It stays null
            // when the whole chain is new.
            AccountDefaultTypeEnum? ancestorNature = null;
            var cursor = parentCode;
            for (var hop = 0; cursor != null && hop < 32; cursor = ParentCodeOf(cursor), hop++)
            {
                if (existing.ByCode.TryGetValue(cursor, out var ancestor))
                {
                    ancestorNature = ancestor.DefaultType;
                    break;
                }
            }

            // Names fill in from each other, and IsPostable defaults to true when the row leaves
            // it blank. Any named role counts as a role change because the account is new.
            var account = new CoaPlannedAccount
            {
                RowNumber = row.RowNumber,
                Code = row.Code,
                ParentCode = parentCode,
                ParentAccountId = plannedParent?.Existing?.Id ?? existingParent?.Id,
                RootCode = root,
                ArabicName = string.IsNullOrWhiteSpace(row.ArabicName) ? row.EnglishName : row.ArabicName,
                EnglishName = string.IsNullOrWhiteSpace(row.EnglishName) ? row.ArabicName : row.EnglishName,
                Depth = depth,
                IsPostable = row.IsPostable ?? true,
                AccountType = section.Value.Type,
                DefaultType = ResolveNature(row.Code, section.Value, contraCodes, rootMappings, ancestorNature),
                Identifier = identifier,
                RoleChanged = identifier != null,
            };
            plan.Accounts.Add(account);
            plannedByCode[row.Code] = account;
        }

        // Runs only after every account is planned, because parent codes and depths depend on
        // moves decided anywhere in the file.
        ReconcileHierarchy(plan, plannedByCode, existing);

        // Every planned account sharing a role gets an error, not only the later ones. These
        // accounts stay in the plan and are not added to RowsRejected.
        foreach (var grouped in plan.Accounts
            .Where(a => a.Identifier != null)
            .GroupBy(a => a.Identifier, StringComparer.Ordinal)
            .Where(g => g.Count() > 1))
        {
            foreach (var dup in grouped)
            {
                plan.Issues.Add(new CoaImportIssueDto
                {
                    RowNumber = dup.RowNumber,
                    Code = dup.Code,
                    Severity = CoaIssueSeverityEnum.Error,
                    Message = "DuplicateRole",
                });
            }
        }

        // A role account the file never mentions is reported.
        var matchedExistingIds = new HashSet<Guid>(plan.Accounts.Where(a => a.Existing != null).Select(a => a.Existing!.Id));
        foreach (var account in existing.ById.Values.Where(a => AccountRoleCatalog.Find(a.Identifier) != null && !matchedExistingIds.Contains(a.Id)))
        {
            plan.Issues.Add(new CoaImportIssueDto
            {
                RowNumber = 0,
                Code = account.Code,
                Severity = CoaIssueSeverityEnum.Error,
                Message = "RoleAccountNotInFile",
            });
        }

        // Counts distinct refused codes, not rows, so two rows sharing a code count once.
        plan.RowsRejected = rejected.Count;
        return plan;

        // parentOf wins even when it holds null for a root, so the stored chart is consulted only
        // for codes that no file row carries.
        string ParentCodeOf(string code)
            => parentOf.TryGetValue(code, out var parent)
                ? parent
                : existing.ByCode.TryGetValue(code, out var stored) ? stored.ParentCode : null;
    }

    // --- account construction --------------------------------------------------------------------------------

    private static CoaPlannedAccount PlanRelocation(
        CoaParsedRow row,
        CoaExistingAccount current,
        string oldCode,
        Func<string, string> parentCodeOf,
        Dictionary<string, CoaRootMappingInput> rootMappings,
        CoaExistingChart existing,
        Dictionary<string, CoaPlannedAccount> plannedByCode,
        HashSet<string> newChildParents,
        CoaImportPlan plan,
        HashSet<string> rejected)
    {
        // A relocated code is never stored, so it took the new-code branch in section 2 and
        // parentOf holds its resolved parent.
        var parentCode = parentCodeOf(row.Code);
        if (parentCode != null && rejected.Contains(parentCode))
        {
            plan.Issues.Add(Error(row, "ParentRejected"));
            rejected.Add(row.Code);
            return null;
        }

        // The parent is looked up as planned first; the stored chart is read only when the parent
        // isn't planned in this run.
        var newParent = parentCode != null && plannedByCode.TryGetValue(parentCode, out var stagedParent) ? stagedParent : null;
        CoaExistingAccount existingParent = null;
        if (parentCode != null && newParent == null)
        {
            existing.ByCode.TryGetValue(parentCode, out existingParent);
        }

        var parentIdentifier = newParent?.Existing?.Identifier ?? newParent?.Identifier ?? existingParent?.Identifier;
        if ((parentIdentifier != null && IsSubLedgerParentIdentifier(parentIdentifier))
            || (parentCode != null && existing.MachineCodes.Contains(parentCode)))
        {
            plan.Issues.Add(Error(row, "ParentIsSubLedger"));
            rejected.Add(row.Code);
            return null;
        }

        // The account's section follows from where it stands; the standard key alone never decides it.
        var section = ResolveSection(row.Code, parentCodeOf, rootMappings, existing);
        if (section == null)
        {
            plan.Issues.Add(Error(row, "UnmappedRoot"));
            rejected.Add(row.Code);
            return null;
        }

        // For example, an Assets account whose new parent chain reaches a stored Liabilities
        // account is refused.
        if (section.Value.Type != current.AccountType)
        {
            // A relocation never converts an account's type; a move into another section is refused.
            plan.Issues.Add(Error(row, "RelocationTypeMismatch"));
            rejected.Add(row.Code);
            return null;
        }

        // A role the row names must match the role the account already carries.
        var identifier = string.IsNullOrWhiteSpace(row.Identifier) ? null : row.Identifier.Trim();
        // A row may name no role. If it names one, it must equal the stored identifier exactly,
        // case included.
        if (identifier != null && !string.Equals(identifier, current.Identifier, StringComparison.Ordinal))
        {
            plan.Issues.Add(Error(row, "RoleConflict"));
            rejected.Add(row.Code);
            return null;
        }

        // An identifier the role catalog no longer knows cannot be moved under a parent that carries one.
        var keptIdentifier = AccountRoleCatalog.Find(current.Identifier) != null ? current.Identifier : null;
        // A stale identifier is dropped on the move, because keptIdentifier is null. The row is
        // refused instead when the new parent carries an identifier.
        if (current.Identifier != null && keptIdentifier == null && parentIdentifier != null)
        {
            plan.Issues.Add(Error(row, "LegacyAccountUnderIdentifiedParent"));
            rejected.Add(row.Code);
            return null;
        }

        var depth = newParent != null ? newParent.Depth + 1 : existingParent != null ? existingParent.Depth + 1 : 0;

        var root = row.Code;
        var up = parentCode;
        for (var hop = 0; up != null && hop < 32; hop++)
        {
            root = up;
            up = parentCodeOf(up);
        }

        // relocated: true applies the stricter child rules in ResolvePostable.
        var postable = ResolvePostable(row, current, newChildParents.Contains(row.Code), plan, relocated: true);

        // Type and normal balance are carried over unchanged. A blank name keeps the stored one,
        // and a given name is trimmed.
        return new CoaPlannedAccount
        {
            RowNumber = row.RowNumber,
            Code = row.Code,
            PreviousCode = oldCode,
            ParentCode = parentCode,
            ParentAccountId = newParent?.Existing?.Id ?? existingParent?.Id,
            RootCode = root,
            ArabicName = string.IsNullOrWhiteSpace(row.ArabicName) ? current.ArabicName : row.ArabicName.Trim(),
            EnglishName = string.IsNullOrWhiteSpace(row.EnglishName) ? current.EnglishName : row.EnglishName.Trim(),
            Depth = depth,
            IsPostable = postable,
            AccountType = current.AccountType,
            DefaultType = current.DefaultType,
            Identifier = keptIdentifier,
            Existing = current,
            Relocated = true,
        };
    }

    private static CoaPlannedAccount PlanExisting(CoaParsedRow row, CoaExistingAccount current, string? identifier, HashSet<string> newChildParents, CoaImportPlan plan)
    {
        // A name is replaced only when the row gives one that differs from the stored name after
        // trimming. For example, " Cash " over Cash keeps the stored value, while cash over Cash
        // replaces it.
        var arabic = !string.IsNullOrWhiteSpace(row.ArabicName) && !SameText(row.ArabicName, current.ArabicName)
            ? row.ArabicName.Trim()
            : current.ArabicName;
        var english = !string.IsNullOrWhiteSpace(row.EnglishName) && !SameText(row.EnglishName, current.EnglishName)
            ? row.EnglishName.Trim()
            : current.EnglishName;

        var postable = ResolvePostable(row, current, newChildParents.Contains(row.Code), plan);

        if (identifier != null && AccountRoleCatalog.Find(identifier) == null && string.Equals(identifier, current.Identifier, StringComparison.Ordinal))
        {
            identifier = null; // The stored identifier is not a role the catalog knows.
        }

        // A different role on an account that already holds one is reported and dropped. The
        // account is still planned with its other changes and is not refused.
        if (identifier != null && current.Identifier != null && !string.Equals(identifier, current.Identifier, StringComparison.Ordinal))
        {
            plan.Issues.Add(Error(row, "RoleConflict"));
            identifier = null;
        }

        // Parent, depth, type and normal balance come from the stored account. RootCode stays
        // null, and ReconcileHierarchy later updates ParentCode and Depth.
        return new CoaPlannedAccount
        {
            RowNumber = row.RowNumber,
            Code = current.Code,
            ParentCode = current.ParentCode,
            ParentAccountId = current.ParentId,
            RootCode = null,
            ArabicName = arabic,
            EnglishName = english,
            Depth = current.Depth,
            IsPostable = postable,
            AccountType = current.AccountType,
            DefaultType = current.DefaultType,
            Identifier = identifier,
            Existing = current,
            NameChanged = !string.Equals(arabic, current.ArabicName, StringComparison.Ordinal)
                || !string.Equals(english, current.EnglishName, StringComparison.Ordinal),
            PostableChanged = postable != current.IsPostable,
            RoleChanged = identifier != null && !string.Equals(identifier, current.Identifier, StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// The plan picks up the consequences of its own decisions: recomputed depths once every account is planned,
    /// and a refusal for any relocation whose subtree would no longer fit the depth limit.
    /// </summary>
    private static void ReconcileHierarchy(CoaImportPlan plan, Dictionary<string, CoaPlannedAccount> plannedByCode, CoaExistingChart existing)
    {
        // Keyed by stored id, so a stored parent link can be followed to that parent's planned
        // entry.
        var plannedById = plan.Accounts.Where(a => a.Existing != null).ToDictionary(a => a.Existing!.Id, a => a);

        // An account that keeps its stored parent follows that parent's planned code.
        foreach (var account in plan.Accounts.Where(a => a.Existing != null && !a.Relocated && a.Existing!.ParentId != null))
        {
            // For example, when parent 1101 moves to 1201, its unmoved child 110101 gets
            // ParentCode 1201.
            if (plannedById.TryGetValue(account.Existing!.ParentId!.Value, out var parent))
            {
                account.ParentCode = parent.Code;
            }
        }

        // Memo of computed depths per planned account, shared by every DepthOf call below.
        var depths = new Dictionary<CoaPlannedAccount, int>();
        foreach (var account in plan.Accounts)
        {
            // Overwrites each estimate in place. The fallback paths inside DepthOf may still read
            // an estimate that has not yet been recomputed.
            account.Depth = DepthOf(account, 0);
        }

        // A moved subtree must still fit under the five-level rule after the move.
        foreach (var account in plan.Accounts.Where(a => a.Relocated))
        {
            var subtreeHeight = NonMachineSubtreeHeight(account.Existing!, existing);
            // For example, a move to depth 2 with three stored levels below gives 2 + 3 + 1 = 6,
            // which is over the limit, while depth 1 gives 5 and passes. The error does not remove
            // the account from the plan.
            if (account.Depth + subtreeHeight + 1 > 5)
            {
                plan.Issues.Add(new CoaImportIssueDto
                {
                    RowNumber = account.RowNumber,
                    Code = account.Code,
                    Severity = CoaIssueSeverityEnum.Error,
                    Message = "RelocationWouldExceedMaxDepth",
                });
            }
        }

        int DepthOf(CoaPlannedAccount planned, int hops)
        {
            if (depths.TryGetValue(planned, out var known))
            {
                return known;
            }

            // Stops a parent cycle by falling back to the estimate. This result is not memoised.
            if (hops > 32)
            {
                return planned.Depth;
            }

            int depth;
            // An unmoved stored account takes its depth from its stored ancestry, which picks up a
            // moved ancestor's new depth.
            if (planned.Existing != null && !planned.Relocated)
            {
                depth = ExistingDepth(planned.Existing.Id, hops + 1) ?? planned.Existing.Depth;
            }
            else if (planned.ParentCode != null && plannedByCode.TryGetValue(planned.ParentCode, out var parent) && !ReferenceEquals(parent, planned))
            {
                // A parent planned in this run puts the account one level below that parent's
                // computed depth.
                depth = DepthOf(parent, hops + 1) + 1;
            }
            else if (planned.ParentAccountId != null)
            {
                // A stored parent that isn't planned gives its depth through stored links, or the
                // estimate when that lookup returns null.
                depth = (ExistingDepth(planned.ParentAccountId.Value, hops + 1) ?? planned.Depth - 1) + 1;
            }
            else
            {
                depth = 0;
            }

            depths[planned] = depth;
            return depth;

            int? ExistingDepth(Guid id, int hop)
            {
                if (hop > 32)
                {
                    return null;
                }

                // A moved account met on the way up contributes its planned depth, so the
                // descendants of a moved account follow it.
                if (plannedById.TryGetValue(id, out var inner) && inner.Relocated)
                {
                    return DepthOf(inner, hop + 1);
                }

                if (!existing.ById.TryGetValue(id, out var account))
                {
                    return null;
                }

                // A null from the parent walk, for a cycle or an unknown id, makes the sum null
                // and falls back to the stored Depth, and a stored root is 0. For example, root 0
                // → A moved to planned depth 3 → unmoved B gives 4.
                return account.ParentId != null ? ExistingDepth(account.ParentId.Value, hop + 1) + 1 ?? account.Depth : 0;
            }
        }
    }

    /// <summary>
    /// Decides the new flag. A stored account's flag is whatever it last held; the file states the position the
    /// chart is meant to be in. An account that has or gains children is not made postable, an account that
    /// carries journals or a balance is never turned into a heading, and a role holder stays postable.
    /// </summary>
    private static bool ResolvePostable(CoaParsedRow row, CoaExistingAccount current, bool gainsNewChildren, CoaImportPlan plan, bool relocated = false)
    {
        // A blank flag in the row keeps the current flag.
        var desired = row.IsPostable ?? current.IsPostable;

        // A moved account is blocked by new children, by hand-made children, or, when already a
        // heading, by HasMachineChildren. An unmoved account is blocked only when it is already a
        // heading with children or with new ones coming.
        var blocked = relocated
            ? gainsNewChildren || current.HasHandMadeChildren || (!current.IsPostable && current.HasMachineChildren)
            : !current.IsPostable && (current.HasChildren || gainsNewChildren);

        // For example, a stored heading with children that the row marks postable stays a heading
        // and gets PostableHasChildren.
        if (desired && blocked)
        {
            plan.Issues.Add(Error(row, "PostableHasChildren"));
            return false;
        }

        // current.IsPostable is true on this path, so the account stays postable.
        if (!desired && current.IsPostable && (current.HasJournals || current.Balance != 0))
        {
            plan.Issues.Add(Error(row, "HeadingHasHistory"));
            return current.IsPostable;
        }

        // An account that carries a role which is not a sub-ledger parent is not demoted to a heading; the row is
        // noted, not refused.
        if (!desired && current.IsPostable && AccountRoleCatalog.Find(current.Identifier)?.IsSubLedgerParent == false)
        {
            plan.Issues.Add(Error(row, "HeadingHoldsRole"));
            return true;
        }

        return desired;
    }

    /// <summary>
    /// Levels of stored account rows below <paramref name="account"/>: its children, their children, and so on.
    /// </summary>
    private static int NonMachineSubtreeHeight(CoaExistingAccount account, CoaExistingChart existing)
    {
        // Rebuilt from all of existing.ById on every call, with one list of child ids per parent
        // id.
        var childrenOf = existing.ById.Values
            .Where(a => a.ParentId != null)
            .GroupBy(a => a.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());

        var height = 0;
        var frontier = new List<Guid> { account.Id };
        while (frontier.Count > 0)
        {
            // Each round goes one level down. For example, an account with children and
            // grandchildren returns 2, and a leaf returns 0.
            var next = frontier.Where(childrenOf.ContainsKey).SelectMany(id => childrenOf[id]).ToList();
            if (next.Count == 0)
            {
                return height;
            }

            height++;
            frontier = next;
        }

        return height;
    }

    // --- helpers ---------------------------------------------------------------------------------------------

    private static bool SameText(string? a, string? b) => string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// The longest wanted code that is a proper prefix of <paramref name="code"/>.
    /// </summary>
    private static string FindPrefixParent(string code, IEnumerable<string> codes)
    {
        var set = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
        // Tries prefixes from length minus one down to 1. For 110101 with wanted codes {1, 11,
        // 1101}, 11010 misses and 1101 is returned. A one-character code has no proper prefix and
        // gives null.
        for (var length = code.Length - 1; length > 0; length--)
        {
            var candidate = code.Substring(0, length);
            if (set.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The section an account sits in: the nearest resolvable section at or above it. A stored code keeps its
    /// own type; a code the file roots carries the section of its mapping.
    /// </summary>
    private static (AccountTypeEnum Type, AccountDefaultTypeEnum? DefaultType)? ResolveSection(
        string code,
        Func<string, string> parentCodeOf,
        Dictionary<string, CoaRootMappingInput> roots,
        CoaExistingChart existing)
    {
        // Starts at the code itself, so a stored code returns its own type. At each step a stored
        // account is checked before a root mapping.
        var cursor = code;
        for (var hop = 0; cursor != null && hop < 32; hop++)
        {
            if (existing.ByCode.TryGetValue(cursor, out var present))
            {
                return (present.AccountType, null);
            }
            if (roots.TryGetValue(cursor, out var mapping))
            {
                return (mapping.AccountType, mapping.DefaultType);
            }
            cursor = parentCodeOf(cursor);
        }

        // Null when the chain ends or 32 hops pass without a match, and callers then report
        // UnmappedRoot.
        return null;
    }

    /// <summary>
    /// Normal balance for a staged account: the row's own mapping first, then the stock section key reversed
    /// for a contra code, then the nearest stored ancestor's nature, then the stock section key.
    /// </summary>
    private static AccountDefaultTypeEnum ResolveNature(
        string code,
        (AccountTypeEnum Type, AccountDefaultTypeEnum? DefaultType) section,
        HashSet<string> contraCodes,
        Dictionary<string, CoaRootMappingInput> roots,
        AccountDefaultTypeEnum? existingAncestorNature)
    {
        // Applies only when this code itself is root-mapped with a DefaultType.
        if (roots.TryGetValue(code, out var mapping) && mapping.DefaultType.HasValue)
        {
            return mapping.DefaultType.Value;
        }

        // Assets and Expenses default to debit, and every other section defaults to credit.
        var stock = section.Type switch
        {
            AccountTypeEnum.Asset => AccountDefaultTypeEnum.Debit,
            AccountTypeEnum.Expense => AccountDefaultTypeEnum.Debit,
            _ => AccountDefaultTypeEnum.Credit,
        };

        // For example, with contra code 129, code 1291 in an Assets section gets Credit. This wins
        // over any stored ancestor's nature.
        if (IsContra(code, contraCodes))
        {
            return stock == AccountDefaultTypeEnum.Debit ? AccountDefaultTypeEnum.Credit : AccountDefaultTypeEnum.Debit;
        }

        return existingAncestorNature ?? stock;
    }

    /// <summary>
    /// Any contra code that prefixes the code matches, so a contra code also marks every longer
    /// code starting with it. StartsWith already covers the equality case.
    /// </summary>
    private static bool IsContra(string code, HashSet<string> contraCodes)
        => contraCodes.Any(c => code.Equals(c, StringComparison.OrdinalIgnoreCase) || code.StartsWith(c, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The same test guards the parent in both the creation path and PlanRelocation.
    /// </summary>
    private static bool IsSubLedgerParentIdentifier(string identifier)
        => AccountTreeBuilder.IsSubLedgerImportRoot(identifier);

    /// <summary>
    /// Message holds a key such as ParentKept or RootMappingIgnored, not display text.
    /// </summary>
    private static CoaImportIssueDto Warning(CoaParsedRow row, string key) => new()
    {
        RowNumber = row.RowNumber,
        Code = row.Code,
        Severity = CoaIssueSeverityEnum.Warning,
        Message = key,
    };

    /// <summary>
    /// Only records the issue. Refusing the row is a separate step, taken where callers add the
    /// code to rejected.
    /// </summary>
    private static CoaImportIssueDto Error(CoaParsedRow row, string key) => new()
    {
        RowNumber = row.RowNumber,
        Code = row.Code,
        Severity = CoaIssueSeverityEnum.Error,
        Message = key,
    };
}
