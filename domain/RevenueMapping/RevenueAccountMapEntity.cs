/*
 * Holds, for one modality group, the two revenue accounts that its patient and insurer legs post
 * to.
 */
using RenneVel.GeneralLedger.Args.RevenueMapping;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.RevenueMapping;

/// <summary>The revenue accounts a modality group's patient and insurer legs post to; Guid.Empty marks an unset leg.</summary>
public class RevenueAccountMapEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid ModalityGroupId { get; private set; }
    public string? ModalityGroupName { get; private set; }
    public Guid PatientRevenueAccountId { get; private set; }
    public Guid InsurerRevenueAccountId { get; private set; }

    protected RevenueAccountMapEntity()
    {
    }

    /// <summary>
    /// ModalityGroupId is set only here; Update never changes it.
    /// </summary>
    public static RevenueAccountMapEntity Create(CreateRevenueAccountMapArgs args) => new RevenueAccountMapEntity
    {
        Id = args.Id,
        ModalityGroupId = args.ModalityGroupId,
        ModalityGroupName = args.ModalityGroupName,
        PatientRevenueAccountId = args.PatientRevenueAccountId,
        InsurerRevenueAccountId = args.InsurerRevenueAccountId
    };

    /// <summary>
    /// Overwrites all three fields: a null name clears the stored name, and Guid.Empty for an
    /// account leaves that leg unset.
    /// </summary>
    public void Update(UpdateRevenueAccountMapArgs args)
    {
        ModalityGroupName = args.ModalityGroupName;
        PatientRevenueAccountId = args.PatientRevenueAccountId;
        InsurerRevenueAccountId = args.InsurerRevenueAccountId;
    }
}
