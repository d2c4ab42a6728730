using RenneVel.GeneralLedger.Args.Account;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Account;

/// <summary>An account of the chart of accounts. Balance is kept on the side of its nature.</summary>
public class AccountEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public Guid? ParentId { get; private set; }
    public string ArabicName { get; private set; } = string.Empty;
    public string EnglishName { get; private set; } = string.Empty;
    public AccountDefaultTypeEnum DefaultType { get; private set; }
    public AccountTypeEnum AccountType { get; private set; }
    public decimal Balance { get; private set; }
    public string? Identifier { get; private set; }
    public bool IsPostable { get; private set; }
    public int Depth { get; private set; }
    /// <summary>The top account of the account's tree: its own id for a root.</summary>
    public Guid RootId { get; private set; }
    public string? CurrencyCode { get; private set; }
    public Guid CurrencyId { get; private set; }
    public string? CurrencyName { get; private set; }

    protected AccountEntity()
    {
    }

    public static AccountEntity Create(CreateAccountArgs args) => new AccountEntity
    {
        Id = args.Id,
        Code = args.Code,
        ParentId = args.ParentId,
        ArabicName = args.ArabicName,
        EnglishName = args.EnglishName,
        DefaultType = args.DefaultType,
        AccountType = args.AccountType,
        Balance = args.Balance,
        IsPostable = args.IsPostable,
        CurrencyCode = args.CurrencyCode,
        CurrencyId = args.CurrencyId,
        CurrencyName = args.CurrencyName
    };

    public void Update(UpdateAccountArgs args)
    {
        Code = args.Code ?? Code;
        ParentId = args.ParentId ?? ParentId;
        ArabicName = args.ArabicName ?? ArabicName;
        EnglishName = args.EnglishName ?? EnglishName;
        DefaultType = args.DefaultType ?? DefaultType;
        AccountType = args.AccountType ?? AccountType;
    }

    public void UpdateIdentifier(string? identifier) => Identifier = identifier;

    public void SetPostable(bool isPostable) => IsPostable = isPostable;

    public void SetParent(Guid? parentId, int depth, Guid? rootId = null)
    {
        ParentId = parentId;
        Depth = depth;
        RootId = parentId.HasValue ? rootId ?? RootId : Id;
    }

    public void UpdateHierarchyNode(string code, string englishName, string arabicName, AccountDefaultTypeEnum defaultType)
    {
        Code = code;
        EnglishName = englishName;
        ArabicName = arabicName;
        DefaultType = defaultType;
    }

    /// <summary>A debit raises a debit-natured account and lowers a credit-natured one.</summary>
    public void ApplyMovement(decimal credit, decimal debit) =>
        Balance += DefaultType == AccountDefaultTypeEnum.Credit ? credit - debit : debit - credit;
}
