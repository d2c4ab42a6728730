/*
 * Passes a new payable: its amount and dates, the kind and id of what gave rise to it, and
 * optional category, supplier, branch and reference details.
 */
using RenneVel.GeneralLedger.Payables;

namespace RenneVel.GeneralLedger.Args.Payables;

public class CreatePayableArgs
{
    public Guid Id { get; set; }
    public decimal Amount { get; set; }
    public DateTime PayableDate { get; set; }
    public DateTime? DueDate { get; set; }
    public PayableOriginEnum OriginType { get; set; }
    /// <summary>
    /// Nullable, so OriginType can stand without an id.
    /// </summary>
    public Guid? OriginId { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? Memo { get; set; }
    public Guid? BranchId { get; set; }
    public string? IncurReferenceId { get; set; }
    public string? DocumentNumber { get; set; }
}
