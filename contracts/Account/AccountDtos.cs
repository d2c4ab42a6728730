/*
 * Carries account data between the application layer and its callers: a positional record for
 * reading an account, separate create and update shapes, a paged and sorted list filter, and node
 * inputs for building the hierarchy. The read record is immutable with value equality. The input
 * classes are mutable and default their strings to empty, so a field left out arrives as an empty
 * string rather than null.
 */
using Volo.Abp.Application.Dtos;

namespace RenneVel.GeneralLedger.Account;

/// <summary>
/// IsPostable and Depth are optional positional parameters, so a caller that omits them gets a
/// postable account at depth 0.
/// </summary>
public record AccountDto(
    Guid Id,
    string Code,
    Guid? ParentId,
    string ArabicName,
    string EnglishName,
    AccountDefaultTypeEnum DefaultType,
    AccountTypeEnum AccountType,
    decimal Balance,
    string? Identifier,
    bool IsPostable = true,
    int Depth = 0);

public class CreateAccountDto
{
    public string Code { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public decimal Balance { get; set; }
}

/// <summary>
/// Has no Balance, unlike the create shape, so an update through it cannot set a balance.
/// </summary>
public class UpdateAccountDto
{
    public string Code { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
}

/// <summary>
/// Inherits paging and sorting from the ABP base request. Every filter is nullable, and BalanceFrom
/// with BalanceTo bound a balance range.
/// </summary>
public class AccountGetListDto : PagedAndSortedResultRequestDto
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

public class CreateAccountNodeInput
{
    public string? Code { get; set; }
    public string? EnglishName { get; set; }
    public string? ArabicName { get; set; }
    public Guid? ParentId { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public bool IsPostable { get; set; }
}

public class UpdateAccountNodeInput
{
    public string? Code { get; set; }
    public string? EnglishName { get; set; }
    public string? ArabicName { get; set; }
    public Guid? ParentId { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public bool IsPostable { get; set; }
}
