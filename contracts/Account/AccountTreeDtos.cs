/*
 * Describes the chart of accounts as a tree for reporting: a list of root nodes, each holding its
 * own children recursively, with counts for the whole tree and for each node.
 */
namespace RenneVel.GeneralLedger.Reporting;

public class AccountTreeDto
{
    /// <summary>
    /// Initialised empty, so a tree with no accounts serializes an empty Roots list.
    /// </summary>
    public List<AccountTreeNodeDto> Roots { get; set; } = new();
    public int AccountCount { get; set; }
    public int HiddenSubAccountCount { get; set; }
    public int MaxLevels { get; set; }
}

public class AccountTreeNodeDto
{
    public Guid AccountId { get; set; }
    public Guid? ParentId { get; set; }
    public string? ParentCode { get; set; }
    public string Code { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public decimal Balance { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool IsSubLedgerRoot { get; set; }
    public bool IsActorAccountRoot { get; set; }
    public bool IsPostable { get; set; }
    public int Depth { get; set; }
    public int Level { get; set; }
    public int HiddenSubAccountCount { get; set; }
    public decimal HiddenSubAccountsBalance { get; set; }
    /// <summary>
    /// Starts as an empty list, so a leaf node has no children rather than null.
    /// </summary>
    public List<AccountTreeNodeDto> Children { get; set; } = new();
}
