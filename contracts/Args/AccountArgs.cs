/*
 * Holds the argument objects passed when creating, updating and filtering accounts. Creation takes
 * an Id from the caller plus currency details, updates use nullable fields, and the filter repeats
 * the list DTO's criteria without paging.
 */
namespace RenneVel.GeneralLedger.Args.Account;

public class CreateAccountArgs
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public decimal Balance { get; set; }
    /// <summary>
    /// Defaults to true, so a caller that never sets it creates a postable account.
    /// </summary>
    public bool IsPostable { get; set; } = true;
    public string? CurrencyCode { get; set; }
    public Guid CurrencyId { get; set; }
    public string? CurrencyName { get; set; }
}

/// <summary>Fields left null keep the account's current value.</summary>
public class UpdateAccountArgs
{
    public string? Code { get; set; }
    public Guid? ParentId { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public AccountDefaultTypeEnum? DefaultType { get; set; }
    public AccountTypeEnum? AccountType { get; set; }
}

/// <summary>
/// Carries the same eight filter fields as AccountGetListDto but no paging or sorting.
/// </summary>
public class AccountCreateFilteredQueryArgs
{
    public string? Code { get; set; }
    public Guid? ParentId { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public AccountDefaultTypeEnum? DefaultType { get; set; }
    public AccountTypeEnum? AccountType { get; set; }
    public decimal? BalanceFrom { get; set; }
    public decimal? BalanceTo { get; set; }
}
