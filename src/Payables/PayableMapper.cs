/*
 * Copies a payable entity's fields into its DTO. The category name is supplied by the caller
 * because the entity holds only the category id.
 */
namespace RenneVel.GeneralLedger.Payables
{
    public static class PayableMapper
    {
        /// <summary>
        /// categoryName stays null when EnrichAsync finds no category set or no matching category
        /// record.
        /// </summary>
        public static PayableDto ToPayableDto(this PayableEntity source, string categoryName = null)
        {
            return new PayableDto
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
                BranchId = source.BranchId,
            };
        }
    }
}
