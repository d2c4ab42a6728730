/*
 * Extension method that copies a payable entity's fields one-to-one into a PayableDto. The
 * category name is not on the entity, so the caller passes it in; EnrichAsync supplies the
 * looked-up name, and leaving it out gives a null CategoryName.
 */
namespace RenneVel.GeneralLedger.Payables;

/// <summary>
/// Payable → PayableDto.
/// </summary>
public static class PayableMapper
{
    public static PayableDto ToPayableDto(this PayableEntity source, string? categoryName = null) => new()
    {
        Id = source.Id,
        Amount = source.Amount,
        AmountSettled = source.AmountSettled,
        Outstanding = source.Outstanding,
        Status = source.Status,
        PayableDate = source.PayableDate,
        DueDate = source.DueDate,
        OriginType = source.OriginType,
        OriginId = source.OriginId,
        CategoryId = source.CategoryId,
        CategoryName = categoryName,
        SupplierId = source.SupplierId,
        SupplierName = source.SupplierName,
        Memo = source.Memo,
        BranchId = source.BranchId
    };
}
