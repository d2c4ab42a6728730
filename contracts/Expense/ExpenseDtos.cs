/*
 * Defines expenses and expense categories for the application layer. It covers how an expense is
 * settled, the read model with resolved names, cheque details and journal status, the create and
 * update inputs, list filters and the two service contracts. A category may map to an expense
 * sub-account. An update can ask for the category's existing expenses to be reposted, and the read
 * model has fields for the counts of reposted and skipped expenses. Expense lists page without
 * sorting, while category lists page and sort.
 */
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>How an expense is paid: from a cash/bank account (by cash or cheque), on credit as a payable, or from a drawer.</summary>
public enum ExpenseSettlementTypeEnum
{
    /// <summary>
    /// Later members count on from 1, so Cheque is 2, Payable 3 and FromDrawer 4.
    /// </summary>
    Cash = 1,
    Cheque,
    Payable,
    FromDrawer,
    /// <summary>
    /// Aliases share the values of their targets: CashBank equals Cash (1) and Credit equals
    /// Payable (3), so either name stores and compares the same.
    /// </summary>
    CashBank = Cash,
    Credit = Payable
}

/// <summary>The voucher number series an expense voucher is issued from.</summary>
public enum ExpenseVoucherSeriesEnum
{
    /// <summary>
    /// Cheque is the only series.
    /// </summary>
    Cheque = 1
}

public class ExpenseDto : EntityDto<Guid>
{
    public decimal Amount { get; set; }
    public DateTime ExpenseDate { get; set; }
    public Guid CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public ExpenseSettlementTypeEnum SettlementType { get; set; }
    public Guid? CashBankAccountId { get; set; }
    public string? CashBankAccountName { get; set; }
    public string? CashBankAccountCode { get; set; }
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public Guid? PayableId { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Payee { get; set; }
    public string? Memo { get; set; }
    public Guid? BranchId { get; set; }
    public Guid JournalId { get; set; }
    /// <summary>
    /// Carries the posting state of the linked journal alongside JournalId.
    /// </summary>
    public JournalStatusEnum JournalStatus { get; set; }
    public string? VoucherNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? ChequeBankName { get; set; }
}

public class CreateExpenseDto
{
    public decimal Amount { get; set; }
    public DateTime ExpenseDate { get; set; }
    public Guid CategoryId { get; set; }
    public ExpenseSettlementTypeEnum SettlementType { get; set; }
    public Guid? CashBankAccountId { get; set; }
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Payee { get; set; }
    public string? Memo { get; set; }
    public Guid? BranchId { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? ChequeBankName { get; set; }
}

/// <summary>
/// Adds nothing, so an update takes exactly the create fields.
/// </summary>
public class UpdateExpenseDto : CreateExpenseDto
{
}

/// <summary>
/// Built on PagedResultRequestDto, which offers paging but no sorting field, unlike the category
/// filter.
/// </summary>
public class ExpenseGetListDto : PagedResultRequestDto
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public Guid? CategoryId { get; set; }
    public ExpenseSettlementTypeEnum? SettlementType { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid? BranchId { get; set; }
}

public interface IExpenseAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<ExpenseDto>>> GetListAsync(ExpenseGetListDto input);

    Task<ResultDto<ExpenseDto>> GetAsync(Guid id);

    Task<ResultDto<ExpenseDto>> CreateAsync(CreateExpenseDto input);

    Task<ResultDto<ExpenseDto>> UpdateAsync(Guid id, UpdateExpenseDto input);

    /// <summary>
    /// Delete answers with a bare ResultDto, as does the category delete.
    /// </summary>
    Task<ResultDto> DeleteAsync(Guid id);
}

public class ExpenseCategoryDto : EntityDto<Guid>
{
    public string Name { get; set; } = string.Empty;
    public Guid? ExpenseSubAccountId { get; set; }
    public string? ExpenseSubAccountCode { get; set; }
    public string? ExpenseSubAccountName { get; set; }
    public bool HasExpenses { get; set; }
    /// <summary>
    /// Nullable, so a response that involves no repost can leave both counts unset.
    /// </summary>
    public int? RepostedCount { get; set; }
    public int? RepostSkippedCount { get; set; }
}

public class CreateExpenseCategoryDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a category can exist with no expense sub-account.
    /// </summary>
    public Guid? ExpenseSubAccountId { get; set; }
}

public class UpdateExpenseCategoryDto : CreateExpenseCategoryDto
{
    /// <summary>Moves the category's existing expenses to the newly mapped account.</summary>
    public bool RepostExistingExpenses { get; set; }
}

public class ExpenseCategoryGetListDto : PagedAndSortedResultRequestDto
{
    public string? Name { get; set; }
}

public interface IExpenseCategoryAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<ExpenseCategoryDto>>> GetListAsync(ExpenseCategoryGetListDto input);

    Task<ResultDto<ExpenseCategoryDto>> GetAsync(Guid id);

    Task<ResultDto<ExpenseCategoryDto>> CreateAsync(CreateExpenseCategoryDto input);

    Task<ResultDto<ExpenseCategoryDto>> UpdateAsync(Guid id, UpdateExpenseCategoryDto input);

    Task<ResultDto> DeleteAsync(Guid id);
}
