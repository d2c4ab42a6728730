/*
 * Maps a modality group to a patient revenue account and an insurer revenue account. The update
 * args omit ModalityGroupId, so these args cannot change a map's group once it is created.
 */
namespace RenneVel.GeneralLedger.Args.RevenueMapping;

public class CreateRevenueAccountMapArgs
{
    public Guid Id { get; set; }
    public Guid ModalityGroupId { get; set; }
    public string? ModalityGroupName { get; set; }
    public Guid PatientRevenueAccountId { get; set; }
    public Guid InsurerRevenueAccountId { get; set; }
}

public class UpdateRevenueAccountMapArgs
{
    public string? ModalityGroupName { get; set; }
    public Guid PatientRevenueAccountId { get; set; }
    public Guid InsurerRevenueAccountId { get; set; }
}
