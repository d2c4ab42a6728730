/*
 * Builds the report in one pass: first it checks the account, then it runs two journal queries and
 * then it walks the lines in memory. The account must exist and must be in the id set that
 * AccountTreeBuilder returns for the root that GetRootAccountIdAsync finds. If either check fails,
 * the method returns a failed result as a ResultDto and runs no journal query. Both journal
 * queries come from _journalManager.CreateFilteredQuery with the same account id. One is summed
 * into the opening balance. The other is read in date order so the running balance can be carried
 * line by line.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Journal;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService
{
    /// <summary>
    /// <para xml:lang="en">
    /// Bank Reconciliation report payload.
    /// Calculates the running bank balance starting from the beginning of company time until
    /// the day before FromDate, then lists the journal lines between FromDate and ToDate
    /// with opening/closing balances included.
    /// </para>
    /// <para xml:lang="ar">
    /// تقرير "تسوية الحساب البنكي".
    /// يحسب الرصيد الجاري للحساب من بداية المدة (Beginning of time) حتى اليوم السابق لتاريخ
    /// FromDate، ثم يعرض قائمة حركات اليومية بين FromDate و ToDate مع إظهار الرصيد الافتتاحي
    /// والختامي.
    /// </para>
    /// </summary>
    [Authorize("GeneralLedger.Reports.BankReconciliation")]
    public async Task<ResultDto<BankReconciliationReportDto>> GetBankReconciliationAsync(GetBankReconciliationInput input)
    {
        // Validate account is cash/bank account
        var account = await _accountRepository.FirstOrDefaultAsync(a => a.Id == input.CashBankAccountId);
        if (account == null)
        {
            return Result.Fail<BankReconciliationReportDto>("Cash/Bank account not found").ToResultDto();
        }

        var cashbankRootId = await GetRootAccountIdAsync("CashBankAccount");
        // If no root id is found, the empty set and the HasValue check below both reject the
        // account.
        var validIds = cashbankRootId.HasValue
            ? await AccountTreeBuilder.GetSubtreeAccountIdsAsync(_accountRepository, cashbankRootId.Value, includeRoot: true)
            : new();
        var isCashbank = cashbankRootId.HasValue && validIds.Contains(account.Id);
        if (!isCashbank)
        {
            return Result.Fail<BankReconciliationReportDto>("Account is not a Cash/Bank account").ToResultDto();
        }

        // FromDate is inclusive; the opening balance covers all journal lines
        // dated strictly before FromDate (day boundary).
        var fromDate = input.FromDate.Date;
        // The date is cut to midnight, one day is added and one tick is taken off. This gives the
        // last tick of the ToDate day, so entries with a time later that day are still included.
        // For example, a ToDate of 15:30 becomes 23:59:59.9999999 on that same day.
        var toDateEnd = input.ToDate.Date.AddDays(1).AddTicks(-1);

        // Opening balance (RequestDate strictly before FromDate)
        var openingQuery = (await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
        {
            AccountId = input.CashBankAccountId,
            RequestDateTo = fromDate.AddTicks(-1)
        })).Value.AsNoTracking();

        // The cast to decimal? makes the sum come back as null when there are no earlier lines,
        // and the ?? turns that null into 0.
        var openingDebit = (await openingQuery.SumAsync(j => (decimal?)j.Debit)) ?? 0m;
        var openingCredit = (await openingQuery.SumAsync(j => (decimal?)j.Credit)) ?? 0m;
        // Debit minus credit gives the balance in debit terms. For example, a debit of 1000 and a
        // credit of 250.5 give 749.5.
        var openingBalance = Math.Round(openingDebit - openingCredit, 5);

        // Lines within range (FromDate..ToDate inclusive, day boundaries)
        var linesQuery = (await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
        {
            AccountId = input.CashBankAccountId,
            RequestDateFrom = fromDate,
            RequestDateTo = toDateEnd
        })).Value.AsNoTracking()
         .OrderBy(j => j.RequestDate)
         .ThenBy(j => j.CreationTime);

        // Only the columns the report needs are read. The order by RequestDate and then
        // CreationTime is kept, so lines with the same date always come out in the same order.
        var lineEntries = await linesQuery.Select(j => new
        {
            j.RequestDate,
            j.EntryType,
            j.ReferenceId,
            j.Notes,
            j.Debit,
            j.Credit
        }).ToListAsync();

        var lines = new List<BankReconciliationLineDto>();
        var running = openingBalance;
        decimal totalDebit = 0m, totalCredit = 0m;

        foreach (var e in lineEntries)
        {
            // The balance is rounded after each line, while the totals keep full precision until
            // the report is built. For example, 749.5 plus a debit of 100 gives 849.5.
            running = Math.Round(running + e.Debit - e.Credit, 5);
            totalDebit += e.Debit;
            totalCredit += e.Credit;

            lines.Add(new BankReconciliationLineDto
            {
                Date = e.RequestDate,
                EntryType = e.EntryType,
                Reference = e.ReferenceId,
                Notes = e.Notes,
                Debit = Math.Round(e.Debit, 5),
                Credit = Math.Round(e.Credit, 5),
                RunningBalance = running
            });
        }

        // ClosingBalance is worked out from the opening balance and the unrounded totals, not from
        // the last running value. An empty period therefore closes at the opening balance.
        var report = new BankReconciliationReportDto
        {
            CashBankAccountId = account.Id,
            AccountCode = account.Code,
            AccountName = account.EnglishName,
            FromDate = fromDate,
            ToDate = input.ToDate.Date,
            OpeningBalance = openingBalance,
            Lines = lines,
            TotalDebit = Math.Round(totalDebit, 5),
            TotalCredit = Math.Round(totalCredit, 5),
            ClosingBalance = Math.Round(openingBalance + totalDebit - totalCredit, 5)
        };

        return Result.Ok(report).ToResultDto();
    }
}
