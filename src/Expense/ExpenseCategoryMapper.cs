/*
 * Extension methods that copy expense category fields from one shape to another with no lookups or
 * checks: the entity to its DTO, and an update DTO to update arguments.
 */
using RenneVel.GeneralLedger.Args.Expense;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>
/// 费用类型映射器
/// </summary>
public static class ExpenseCategoryMapper
{
    public static ExpenseCategoryDto ToExpenseCategoryDto(this ExpenseCategoryEntity source)
    {
        return new ExpenseCategoryDto
        {
            Id = source.Id,
            Name = source.Name,
            ExpenseSubAccountId = source.ExpenseSubAccountId,
        };
    }

    /// <summary>
    /// No Id is copied; only the two editable fields go into the arguments.
    /// </summary>
    public static UpdateExpenseCategoryArgs ToUpdateExpenseCategoryArgs(this UpdateExpenseCategoryDto source)
    {
        return new UpdateExpenseCategoryArgs
        {
            Name = source.Name,
            ExpenseSubAccountId = source.ExpenseSubAccountId,
        };
    }
}
