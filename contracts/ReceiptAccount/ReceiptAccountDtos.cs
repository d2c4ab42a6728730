/*
 * Data contracts for receipt accounts, which are named handles on ledger accounts: listing,
 * detail, lookup, create and partial update, served by IReceiptAccountAppService. Candidate
 * accounts come from GetPostableAccountsAsync, which reuses the settlement-account shape of
 * payment instruments.
 */
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.PaymentInstrument;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.ReceiptAccount;

public class ReceiptAccountDto : EntityDto<Guid>
{
    public string DisplayName { get; set; } = string.Empty;
    public Guid AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

/// <summary>
/// Unlike the payment-instrument lookup, this carries the ledger account id beside the display
/// name.
/// </summary>
public class ReceiptAccountLookupDto : EntityDto<Guid>
{
    public string DisplayName { get; set; } = string.Empty;
    public Guid AccountId { get; set; }
}

public class ReceiptAccountGetListDto : PagedAndSortedResultRequestDto
{
    public string? DisplayName { get; set; }
    /// <summary>
    /// Null filters are not applied.
    /// </summary>
    public bool? IsActive { get; set; }
}

/// <summary>
/// The input has no active flag; IsActive can be set only through UpdateReceiptAccountDto.
/// </summary>
public class CreateReceiptAccountDto
{
    public string DisplayName { get; set; } = string.Empty;
    public Guid AccountId { get; set; }
}

/// <summary>Fields left null keep the receipt account's current value.</summary>
public class UpdateReceiptAccountDto : EntityDto<Guid>
{
    public string? DisplayName { get; set; }
    public Guid? AccountId { get; set; }
    public bool? IsActive { get; set; }
}

public interface IReceiptAccountAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<ReceiptAccountDto>>> GetListAsync(ReceiptAccountGetListDto input);

    Task<ResultDto<ReceiptAccountDto>> GetAsync(Guid id);

    Task<ResultDto<List<ReceiptAccountLookupDto>>> GetActiveLookupAsync();

    /// <summary>
    /// Takes no instrument type, unlike GetSettlementAccountsAsync, and returns the same account
    /// shape.
    /// </summary>
    Task<ResultDto<List<SettlementAccountDto>>> GetPostableAccountsAsync();

    Task<ResultDto<ReceiptAccountDto>> CreateAsync(CreateReceiptAccountDto input);

    Task<ResultDto<ReceiptAccountDto>> UpdateAsync(UpdateReceiptAccountDto input);
}
