/*
 * Builds an expense DTO from the entity alone and copies its stored fields one to one.
 */
namespace RenneVel.GeneralLedger.Expense;

using RenneVel.GeneralLedger.Args.Expense;

/// <summary>
/// 映射器：Entity -> DTO
/// </summary>
public static class ExpenseMapper
{
    public static ExpenseDto ToExpenseDto(this ExpenseEntity source)
    {
        // Category name, account name and account code stay null, and JournalStatus takes its
        // default value, because only the entity is read here. They stay that way unless they are
        // set after this call.
        return new ExpenseDto
        {
            Id = source.Id,
            Amount = source.Amount,
            ExpenseDate = source.ExpenseDate,
            CategoryId = source.CategoryId,
            CategoryName = null,
            SettlementType = source.SettlementType,
            CashBankAccountId = source.CashBankAccountId,
            CashBankAccountName = null,
            CashBankAccountCode = null,
            SupplierId = source.SupplierId,
            SupplierName = source.SupplierName,
            PayableId = source.PayableId,
            DueDate = source.DueDate,
            Payee = source.Payee,
            Memo = source.Memo,
            BranchId = source.BranchId,
            JournalId = source.JournalId,
            JournalStatus = default,
            VoucherNo = source.VoucherNo,
            ChequeNumber = source.ChequeNumber,
            ChequeDate = source.ChequeDate,
            ChequeBankName = source.ChequeBankName,
        };
    }
}
