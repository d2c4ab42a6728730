/*
 * Tracks an amount owed to a supplier. It is created as Open, and settlements then accumulate in
 * AmountSettled. Outstanding is not stored but recomputed on each read as Amount less
 * AmountSettled.
 */
using RenneVel.GeneralLedger.Args.Payables;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Payables;

/// <summary>An amount owed to a supplier, settled in parts until nothing is outstanding.</summary>
public class PayableEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public decimal Amount { get; private set; }
    public decimal AmountSettled { get; private set; }
    public decimal Outstanding => Amount - AmountSettled;
    public PayableStatusEnum Status { get; private set; }
    public DateTime PayableDate { get; private set; }
    public DateTime? DueDate { get; private set; }
    public PayableOriginEnum OriginType { get; private set; }
    public Guid? OriginId { get; private set; }
    public Guid? CategoryId { get; private set; }
    public Guid? SupplierId { get; private set; }
    public string? SupplierName { get; private set; }
    public string? Memo { get; private set; }
    public Guid? BranchId { get; private set; }
    public string? IncurReferenceId { get; private set; }
    public string? DocumentNumber { get; private set; }

    protected PayableEntity()
    {
    }

    /// <summary>
    /// Status is forced to Open whatever the args hold, and AmountSettled starts at zero.
    /// </summary>
    public static PayableEntity Create(CreatePayableArgs args) => new PayableEntity
    {
        Id = args.Id,
        Amount = args.Amount,
        Status = PayableStatusEnum.Open,
        PayableDate = args.PayableDate,
        DueDate = args.DueDate,
        OriginType = args.OriginType,
        OriginId = args.OriginId,
        CategoryId = args.CategoryId,
        SupplierId = args.SupplierId,
        SupplierName = args.SupplierName,
        Memo = args.Memo,
        BranchId = args.BranchId,
        IncurReferenceId = args.IncurReferenceId,
        DocumentNumber = args.DocumentNumber
    };

    /// <summary>
    /// Adds to the running total and re-derives Status. With an Amount of 1000, settling 400 leaves
    /// 600 and PartiallySettled; a further 600 reaches 0 and Settled. Overpaying by 100 gives an
    /// Outstanding of -100, which still counts as Settled.
    /// </summary>
    public void RecordSettlement(decimal amount)
    {
        AmountSettled += amount;
        Status = Outstanding <= 0 ? PayableStatusEnum.Settled : PayableStatusEnum.PartiallySettled;
    }
}
