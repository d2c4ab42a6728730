/*
 * Plain data holders for planning a chart import: CoaPlannedAccount carries one file row with its
 * change flags and an optional link to a CoaExistingAccount snapshot, and CoaExistingChart gathers
 * those snapshots into lookups by code and id plus sets of flagged codes and ids. Code lookups and
 * code sets compare ordinally and ignore case, while id sets use Guid equality. None of the types
 * computes anything beyond its derived flags, so whatever fills them must keep the code and id
 * views consistent.
 */
using System;
using System.Collections.Generic;
using RenneVel.GeneralLedger;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>One accepted row, normalized.</summary>
public sealed class CoaPlannedAccount
{
    public int RowNumber { get; set; }
    public string Code { get; set; }
    public string PreviousCode { get; set; }
    /// <summary>Parent code as given in the file.</summary>
    public string ParentCode { get; set; }
    /// <summary>Resolved: the existing account the file's parent names, else null.</summary>
    public Guid? ParentAccountId { get; set; }
    /// <summary>Code of the row-tree root this row belongs to.</summary>
    public string RootCode { get; set; }
    public string ArabicName { get; set; }
    public string EnglishName { get; set; }
    public int Depth { get; set; }
    public bool IsPostable { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public string Identifier { get; set; }
    /// <summary>The existing account the code matches; null ⇒ a new account to create.</summary>
    public CoaExistingAccount Existing { get; set; }
    public bool Relocated { get; set; }
    public bool NameChanged { get; set; }
    public bool PostableChanged { get; set; }
    public bool RoleChanged { get; set; }
    /// <summary>
    /// True when any one of the four flags is set; for example, only NameChanged true gives true,
    /// and all false gives false. It is recomputed on each read, so setting a flag later changes
    /// it.
    /// </summary>
    public bool Changed => NameChanged || PostableChanged || RoleChanged || Relocated;
}

/// <summary>A snapshot of an existing account.</summary>
public sealed class CoaExistingAccount
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public Guid? ParentId { get; set; }
    public string ParentCode { get; set; }
    public Guid RootId { get; set; }
    public int Depth { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public string ArabicName { get; set; }
    public string EnglishName { get; set; }
    public bool IsPostable { get; set; }
    public string Identifier { get; set; }
    public decimal Balance { get; set; }
    public bool HasJournals { get; set; }
    public bool HasMachineChildren { get; set; }
    public bool HasHandMadeChildren { get; set; }
    /// <summary>Has a machine or hand-made child.</summary>
    public bool HasChildren => HasMachineChildren || HasHandMadeChildren;
    public int Height { get; set; }
}

/// <summary>The existing account tree.</summary>
public sealed class CoaExistingChart
{
    /// <summary>
    /// Keys are ordinal and ignore case: a lookup of "1101a" finds an account stored under "1101A",
    /// so two accounts whose codes differ only in case cannot both be held here.
    /// </summary>
    public Dictionary<string, CoaExistingAccount> ByCode { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<Guid, CoaExistingAccount> ById { get; set; } = new();

    /// <summary>
    /// Compared the same case-ignoring way as ByCode, so a code's membership here agrees with its
    /// lookup there.
    /// </summary>
    public HashSet<string> AmbiguousCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Codes of machine-created accounts in the chart.</summary>
    public HashSet<string> MachineCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<Guid> MachineAccountIds { get; set; } = new();

    /// <summary>Codes of the park roots in the chart.</summary>
    public HashSet<string> ParkRootCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<Guid> ParkedAccountIds { get; set; } = new();

    public int OpenParkedCount { get; set; }

    /// <summary>Existing accounts that are referenced elsewhere.</summary>
    public List<CoaReferencedAccount> ReferencedAccounts { get; set; } = new();
    public HashSet<Guid> ReferencedAccountIds { get; set; } = new();

    /// <summary>
    /// Returns a new, unfilled chart on every read, so a caller can fill or change it without
    /// touching another caller's copy.
    /// </summary>
    public static CoaExistingChart Empty => new();
}
