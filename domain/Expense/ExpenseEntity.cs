/*
 * Records an expense and how it was settled. Create sets the id, copies the posting fields through
 * Update and the cheque fields through SetCheque. Afterwards Update never touches the cheque
 * fields or the voucher number; these change only through SetCheque and AssignVoucherNo.
 */
using RenneVel.GeneralLedger.Args.Expense;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>An expense and the debit journal leg of the pair it posted; a cheque keeps its number, date, bank and voucher.</summary>
public class ExpenseEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime ExpenseDate { get; private set; }
    public Guid CategoryId { get; private set; }
    public ExpenseSettlementTypeEnum SettlementType { get; private set; }
    /// <summary>
    /// Nothing here checks which of these settlement fields are filled for a given settlement type;
    /// Update copies each one as given.
    /// </summary>
    public Guid? CashBankAccountId { get; private set; }
    public Guid? SupplierId { get; private set; }
    public string? SupplierName { get; private set; }
    public Guid? PayableId { get; private set; }
    public DateTime? DueDate { get; private set; }
    public string? Payee { get; private set; }
    public string? Memo { get; private set; }
    public Guid? BranchId { get; private set; }
    /// <summary>
    /// This is required, so every expense points at a journal leg. Both Update and LinkJournal
    /// overwrite it, so an update's arguments must carry the current journal id.
    /// </summary>
    public Guid JournalId { get; private set; }
    public string? VoucherNo { get; private set; }
    public string? ChequeNumber { get; private set; }
    public DateTime? ChequeDate { get; private set; }
    public string? ChequeBankName { get; private set; }

    protected ExpenseEntity()
    {
    }

    public static ExpenseEntity Create(CreateExpenseArgs args)
    {
        var entity = new ExpenseEntity { Id = args.Id };
        entity.Update(args);
        entity.SetCheque(args.ChequeNumber, args.ChequeDate, args.ChequeBankName);
        return entity;
    }

    public void Update(UpdateExpenseArgs args)
    {
        Amount = args.Amount;
        ExpenseDate = args.ExpenseDate;
        CategoryId = args.CategoryId;
        SettlementType = args.SettlementType;
        CashBankAccountId = args.CashBankAccountId;
        SupplierId = args.SupplierId;
        SupplierName = args.SupplierName;
        PayableId = args.PayableId;
        DueDate = args.DueDate;
        Payee = args.Payee;
        Memo = args.Memo;
        BranchId = args.BranchId;
        JournalId = args.JournalId;
    }

    /// <summary>
    /// All three are replaced together, so passing nulls clears an existing cheque.
    /// </summary>
    public void SetCheque(string? chequeNumber, DateTime? chequeDate, string? chequeBankName)
    {
        ChequeNumber = chequeNumber;
        ChequeDate = chequeDate;
        ChequeBankName = chequeBankName;
    }

    /// <summary>
    /// Overwrites any earlier number without a check.
    /// </summary>
    public void AssignVoucherNo(string voucherNo) => VoucherNo = voucherNo;

    /// <summary>Moves the expense to the debit leg of a reposted pair.</summary>
    public void LinkJournal(Guid journalId) => JournalId = journalId;
}
