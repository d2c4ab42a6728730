/*
 * Stores receipt accounts: a display name over a ledger account id, with an active flag for
 * switching them off.
 */
using RenneVel.GeneralLedger.Args.ReceiptAccount;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.ReceiptAccount;

/// <summary>A named ledger account that receipts are taken into. New receipt accounts are active.</summary>
public class ReceiptAccountEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string DisplayName { get; private set; } = string.Empty;
    public Guid AccountId { get; private set; }
    public bool IsActive { get; private set; }

    protected ReceiptAccountEntity()
    {
    }

    public static ReceiptAccountEntity Create(CreateReceiptAccountArgs args) => new ReceiptAccountEntity
    {
        Id = args.Id,
        DisplayName = args.DisplayName,
        AccountId = args.AccountId,
        IsActive = true
    };

    /// <summary>
    /// Only null keeps a field. Unlike payment instruments, an empty or blank DisplayName is
    /// applied as given.
    /// </summary>
    public void Update(UpdateReceiptAccountArgs args)
    {
        DisplayName = args.DisplayName ?? DisplayName;
        AccountId = args.AccountId ?? AccountId;
        IsActive = args.IsActive ?? IsActive;
    }
}
