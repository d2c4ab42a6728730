/*
 * Data contracts for mapping a modality group to its two revenue accounts, one for patients and
 * one for insurers. SaveAsync takes the group and both account ids. The list returns the saved
 * maps with the account codes added.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.RevenueMapping;

/// <summary>The patient and insurer revenue accounts of one modality group.</summary>
public class RevenueAccountMapDto : EntityDto<Guid>
{
    public Guid ModalityGroupId { get; set; }
    public string? ModalityGroupName { get; set; }
    public Guid PatientRevenueAccountId { get; set; }
    public Guid InsurerRevenueAccountId { get; set; }
    public string? PatientRevenueAccountCode { get; set; }
    public string? InsurerRevenueAccountCode { get; set; }
}

public class SaveRevenueAccountMapInput
{
    public Guid ModalityGroupId { get; set; }
    public string? ModalityGroupName { get; set; }
    public Guid PatientRevenueAccountId { get; set; }
    public Guid InsurerRevenueAccountId { get; set; }
}

public interface IRevenueAccountMapAppService : IApplicationService
{
    Task<ResultDto<RevenueAccountMapDto>> SaveAsync(SaveRevenueAccountMapInput input);

    /// <summary>
    /// Deletes by the map's id and returns a plain ResultDto with no payload.
    /// </summary>
    Task<ResultDto> DeleteAsync(Guid id);

    Task<ResultDto<List<RevenueAccountMapDto>>> GetListAsync();
}
