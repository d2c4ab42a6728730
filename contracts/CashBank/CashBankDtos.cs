/*
 * Defines the cash and bank account service: listing and creating such accounts, and posting
 * movements into them from capital, from a branch account, from a card batch settlement or from a
 * wallet cash-out. Every movement input names a target account, an amount and optional notes and
 * reference. The two fee-bearing inputs split a gross amount from a fee. Branch and wallet account
 * lists come back unpaged as the same DTO.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.CashBank;

public class CashBankAccountDto : EntityDto<Guid>
{
    public string Code { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    /// <summary>
    /// A plain Guid here, unlike the nullable ParentId on AccountDto.
    /// </summary>
    public Guid ParentId { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public decimal Balance { get; set; }
}

public class CashBankAccountGetListDto : PagedAndSortedResultRequestDto
{
    public string? Code { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
}

/// <summary>
/// Takes only code and names; type, nature, parent and balance are not part of the input.
/// </summary>
public class CreateCashBankAccountDto
{
    public string Code { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
}

/// <summary>Owner funding of a cash or bank account from capital.</summary>
public class FundCashBankAccountDto
{
    public Guid CashBankAccountId { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceId { get; set; }
}

/// <summary>
/// Names both the cash or bank account and a branch account by id.
/// </summary>
public class DepositFromBranchDto
{
    public Guid CashBankAccountId { get; set; }
    public Guid BranchAccountId { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceId { get; set; }
}

/// <summary>A card acquirer's settlement: the gross cleared, less the acquirer's fee.</summary>
public class SettleCardBatchDto
{
    public Guid CashBankAccountId { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal FeeAmount { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceId { get; set; }
}

/// <summary>
/// Carries a gross amount and a fee like SettleCardBatchDto, but also names a wallet account.
/// </summary>
public class CashOutWalletDto
{
    public Guid CashBankAccountId { get; set; }
    public Guid WalletAccountId { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal FeeAmount { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceId { get; set; }
}

public interface ICashBankAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<CashBankAccountDto>>> GetListAsync(CashBankAccountGetListDto input);

    Task<ResultDto<CashBankAccountDto>> CreateAsync(CreateCashBankAccountDto input);

    /// <summary>
    /// The movement operations answer with a bare ResultDto and no payload.
    /// </summary>
    Task<ResultDto> FundAsync(FundCashBankAccountDto input);

    Task<ResultDto> DepositFromBranchAsync(DepositFromBranchDto input);

    Task<ResultDto<List<CashBankAccountDto>>> GetBranchAccountsAsync();

    Task<ResultDto> SettleCardBatchAsync(SettleCardBatchDto input);

    Task<ResultDto<List<CashBankAccountDto>>> GetWalletAccountsAsync();

    Task<ResultDto> CashOutWalletAsync(CashOutWalletDto input);
}
