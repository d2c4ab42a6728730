/*
 * An expense category whose creation reuses Update, so create and update set the name and the
 * optional sub-account the same way.
 */
using RenneVel.GeneralLedger.Args.Expense;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>A kind of expense and the account its expenses debit; unmapped, they debit the ExpenseAccount root.</summary>
public class ExpenseCategoryEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public Guid? ExpenseSubAccountId { get; private set; }

    protected ExpenseCategoryEntity()
    {
    }

    public static ExpenseCategoryEntity Create(CreateExpenseCategoryArgs args)
    {
        // Only the id is set here and Update fills the rest, so a field added to Update needs no
        // change in Create.
        var entity = new ExpenseCategoryEntity { Id = args.Id };
        entity.Update(args);
        return entity;
    }

    public void Update(UpdateExpenseCategoryArgs args)
    {
        Name = args.Name;
        ExpenseSubAccountId = args.ExpenseSubAccountId;
    }
}
