using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Vat;

/// <summary>The receivable that carries the VAT: the patient's, or the insurer's.</summary>
public enum VatReceivableParty
{
    Patient = 1,
    Insurer
}

/// <summary>One VAT-posting event: its amount, the receivable party and the tax point.</summary>
public class PostOutputVatInput
{
    public decimal VatAmount { get; set; }
    public string ReferenceId { get; set; } = string.Empty;
    public VatReceivableParty Party { get; set; }
    public DateTime TaxPointDate { get; set; }
    public string? Notes { get; set; }
    public Guid? BranchId { get; set; }
}

public interface IVatPostingAppService : IApplicationService
{
    Task<ResultDto> PostOutputVatAsync(PostOutputVatInput input);

    Task<ResultDto> ReverseOutputVatAsync(PostOutputVatInput input);
}
