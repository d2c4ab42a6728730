/*
 * Passes expense and expense-category data onward. Each create type extends its update type, so
 * creation needs every update field plus an Id.
 */
using RenneVel.GeneralLedger.Expense;

namespace RenneVel.GeneralLedger.Args.Expense;

public class UpdateExpenseArgs
{
    public decimal Amount { get; set; }
    public DateTime ExpenseDate { get; set; }
    public Guid CategoryId { get; set; }
    public ExpenseSettlementTypeEnum SettlementType { get; set; }
    public Guid? CashBankAccountId { get; set; }
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public Guid? PayableId { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Payee { get; set; }
    public string? Memo { get; set; }
    public Guid? BranchId { get; set; }
    public Guid JournalId { get; set; }
}

public class CreateExpenseArgs : UpdateExpenseArgs
{
    public Guid Id { get; set; }
    /// <summary>
    /// Cheque details exist only on the create args, so an update through UpdateExpenseArgs carries
    /// none.
    /// </summary>
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? ChequeBankName { get; set; }
}

public class UpdateExpenseCategoryArgs
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a category may be passed without a mapped expense sub-account.
    /// </summary>
    public Guid? ExpenseSubAccountId { get; set; }
}

public class CreateExpenseCategoryArgs : UpdateExpenseCategoryArgs
{
    public Guid Id { get; set; }
}
