/*
 * Defines the contract for listing system-account roles and assigning an account to a role by its
 * identifier. The role view is joined to the code, names and type of the account that carries the
 * role.
 */
using FluentResults;
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Account;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.AccountRole;

/// <summary>A system-account role and the account that carries it, if any.</summary>
public class AccountRoleDto
{
    public string Identifier { get; set; } = string.Empty;
    public AccountDefaultTypeEnum Nature { get; set; }
    public bool IsSubLedgerParent { get; set; }
    public Guid? AccountId { get; set; }
    public string? AccountCode { get; set; }
    public string? AccountEnglishName { get; set; }
    public string? AccountArabicName { get; set; }
    public AccountTypeEnum? AccountType { get; set; }
    public bool HasJournals { get; set; }
}

public class AssignAccountRoleInput
{
    public string Identifier { get; set; } = string.Empty;
    /// <summary>
    /// AssignAsync takes this identifier and account pair and answers with a single AccountRoleDto.
    /// </summary>
    public Guid AccountId { get; set; }
}

public interface IAccountRoleAppService : IApplicationService
{
    Task<ResultDto<List<AccountRoleDto>>> GetListAsync();

    Task<ResultDto<AccountRoleDto>> AssignAsync(AssignAccountRoleInput input);
}
