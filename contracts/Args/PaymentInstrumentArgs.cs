/*
 * Passes payment-instrument data. Creation sets the type, names, settlement account and proof
 * rule, and the update args carry every field as nullable.
 */
using RenneVel.GeneralLedger.PaymentInstrument;

namespace RenneVel.GeneralLedger.Args.PaymentInstrument;

public class CreatePaymentInstrumentArgs
{
    public Guid Id { get; set; }
    public PaymentInstrumentTypeEnum InstrumentType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public Guid SettlementAccountId { get; set; }
    /// <summary>
    /// Only the update args carry IsActive, and they cannot change InstrumentType.
    /// </summary>
    public bool RequireProof { get; set; }
}

/// <summary>Fields left null keep the instrument's current value.</summary>
public class UpdatePaymentInstrumentArgs
{
    public string? DisplayName { get; set; }
    public string? Handle { get; set; }
    public Guid? SettlementAccountId { get; set; }
    public bool? RequireProof { get; set; }
    public bool? IsActive { get; set; }
}
