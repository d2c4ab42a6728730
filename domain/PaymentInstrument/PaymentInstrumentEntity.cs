/*
 * Stores payment instruments, each tied to the account it settles into. Instruments are created
 * active and later edited through partial updates.
 */
using RenneVel.GeneralLedger.Args.PaymentInstrument;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.PaymentInstrument;

/// <summary>A way of paying (cash and bank, card, wallet) and the account it settles to. New instruments are active.</summary>
public class PaymentInstrumentEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public PaymentInstrumentTypeEnum InstrumentType { get; private set; }
    public string DisplayName { get; private set; } = string.Empty;
    public string Handle { get; private set; } = string.Empty;
    public Guid SettlementAccountId { get; private set; }
    public bool RequireProof { get; private set; }
    public bool IsActive { get; private set; }

    protected PaymentInstrumentEntity()
    {
    }

    /// <summary>
    /// IsActive is always true on creation; switching an instrument off goes through Update.
    /// </summary>
    public static PaymentInstrumentEntity Create(CreatePaymentInstrumentArgs args) => new PaymentInstrumentEntity
    {
        Id = args.Id,
        InstrumentType = args.InstrumentType,
        DisplayName = args.DisplayName,
        Handle = args.Handle,
        SettlementAccountId = args.SettlementAccountId,
        RequireProof = args.RequireProof,
        IsActive = true
    };

    /// <summary>
    /// A partial update. A null or whitespace name or handle keeps the current text, and a null
    /// account, proof flag or active flag keeps the current value, so callers send only what
    /// changes. Passing IsActive false switches the instrument off.
    /// </summary>
    public void Update(UpdatePaymentInstrumentArgs args)
    {
        DisplayName = string.IsNullOrWhiteSpace(args.DisplayName) ? DisplayName : args.DisplayName;
        Handle = string.IsNullOrWhiteSpace(args.Handle) ? Handle : args.Handle;
        SettlementAccountId = args.SettlementAccountId ?? SettlementAccountId;
        RequireProof = args.RequireProof ?? RequireProof;
        IsActive = args.IsActive ?? IsActive;
    }
}
