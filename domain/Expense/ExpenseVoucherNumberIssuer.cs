using RenneVel.GeneralLedger.Account;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>
/// Issues expense voucher numbers, counted per branch, series and year of the expense date:
/// "CHQ-2025-00001", or "CHQ-Main-2025-00001" when the branch name is known. Numbers of deleted
/// expenses stay taken. Runs inside the caller's unit of work, which holds the series' lock.
/// </summary>
public class ExpenseVoucherNumberIssuer : DomainService
{
    private readonly IRepository<ExpenseEntity, Guid> ExpenseRepository;
    private readonly IAccountPostingLock PostingLock;
    private readonly IDataFilter DataFilter;

    public ExpenseVoucherNumberIssuer(IRepository<ExpenseEntity, Guid> expenseRepository, IAccountPostingLock postingLock, IDataFilter dataFilter)
    {
        ExpenseRepository = expenseRepository;
        PostingLock = postingLock;
        DataFilter = dataFilter;
    }

    public async Task<string> IssueAsync(ExpenseVoucherSeriesEnum series, Guid? branchId, string? branchName, DateTime expenseDate)
    {
        var seriesCode = series switch { ExpenseVoucherSeriesEnum.Cheque => "CHQ", _ => series.ToString().ToUpperInvariant() };
        await PostingLock.AcquireAsync($"ExpenseVoucher:{seriesCode}:{branchId}:{expenseDate.Year}");

        var prefix = string.IsNullOrWhiteSpace(branchName)
            ? $"{seriesCode}-{expenseDate.Year}-"
            : $"{seriesCode}-{branchName.Trim()}-{expenseDate.Year}-";
        var yearPart = $"-{expenseDate.Year}-";
        using (DataFilter.Disable<ISoftDelete>())
        {
            var issued = await ExpenseRepository.CountAsync(x => x.BranchId == branchId
                && x.VoucherNo != null && x.VoucherNo.StartsWith(seriesCode + "-") && x.VoucherNo.Contains(yearPart));
            return $"{prefix}{issued + 1:D5}";
        }
    }
}
