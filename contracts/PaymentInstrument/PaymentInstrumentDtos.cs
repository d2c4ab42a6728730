/*
 * Data contracts for payment instruments: list, detail and lookup shapes, create and
 * partial-update inputs, and the application service that serves them. The settlement accounts a
 * user may pick come from GetSettlementAccountsAsync for a given instrument type. The chosen
 * account's id then travels in the create and update inputs.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.PaymentInstrument;

/// <summary>CashBank instruments settle to the cash and bank accounts; the others to plain asset accounts.</summary>
public enum PaymentInstrumentTypeEnum
{
    /// <summary>
    /// Numbering starts at 1, so an unset value of 0 matches no named member.
    /// </summary>
    CashBank = 1,
    Card,
    Wallet
}

public class PaymentInstrumentDto : EntityDto<Guid>
{
    public PaymentInstrumentTypeEnum InstrumentType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public Guid SettlementAccountId { get; set; }
    public string SettlementAccountName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool RequireProof { get; set; }
}

/// <summary>
/// The picker shape: it leaves out the settlement account and the active flag that
/// PaymentInstrumentDto carries.
/// </summary>
public class PaymentInstrumentLookupDto : EntityDto<Guid>
{
    public PaymentInstrumentTypeEnum InstrumentType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public bool RequireProof { get; set; }
}

/// <summary>An account that can be picked for settlement or receipts.</summary>
public class SettlementAccountDto : EntityDto<Guid>
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Each null filter leaves that criterion out; paging and sorting come from the ABP base request.
/// </summary>
public class PaymentInstrumentGetListDto : PagedAndSortedResultRequestDto
{
    public string? DisplayName { get; set; }
    public PaymentInstrumentTypeEnum? InstrumentType { get; set; }
    public bool? IsActive { get; set; }
}

public class CreatePaymentInstrumentDto
{
    public PaymentInstrumentTypeEnum InstrumentType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public Guid SettlementAccountId { get; set; }
    public bool RequireProof { get; set; }
}

/// <summary>Fields left null keep the instrument's current value; the type cannot change.</summary>
public class UpdatePaymentInstrumentDto : EntityDto<Guid>
{
    /// <summary>
    /// Because every field is nullable, "leave as is" can be told apart from a real value such as
    /// false or an empty handle.
    /// </summary>
    public string? DisplayName { get; set; }
    public string? Handle { get; set; }
    public Guid? SettlementAccountId { get; set; }
    public bool? RequireProof { get; set; }
    public bool? IsActive { get; set; }
}

public interface IPaymentInstrumentAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<PaymentInstrumentDto>>> GetListAsync(PaymentInstrumentGetListDto input);

    Task<ResultDto<PaymentInstrumentDto>> GetAsync(Guid id);

    Task<ResultDto<List<PaymentInstrumentLookupDto>>> GetActiveAsync();

    /// <summary>
    /// Takes the instrument type because the type decides which accounts may settle it.
    /// </summary>
    Task<ResultDto<List<SettlementAccountDto>>> GetSettlementAccountsAsync(PaymentInstrumentTypeEnum instrumentType);

    Task<ResultDto<PaymentInstrumentDto>> CreateAsync(CreatePaymentInstrumentDto input);

    Task<ResultDto<PaymentInstrumentDto>> UpdateAsync(UpdatePaymentInstrumentDto input);
}
