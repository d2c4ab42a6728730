/*
 * Builds the insurance payer receivables aging report as of a given day. It resolves the
 * receivable root account, loads the accounts in its subtree, reads their journal debits and
 * credits dated up to the end of that day, and groups them by account. AgePayerOpenItems splits
 * each account's rows into four buckets, and those buckets are rounded, filtered and sorted. The
 * report totals are then summed from the lines that remain. A missing root or an empty subtree
 * returns a report that carries only the as-of date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Journal;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
    [Authorize("GeneralLedger.Reports.ArAging")]
    public async Task<ResultDto<ArAgingReportDto>> GetInsuranceArAgingAsync(GetArAgingInput input)
    {
        var asOf = (input.AsOf ?? DateTime.UtcNow).Date;
        // The last tick of the as-of day, so a journal dated at any time that day passes the
        // RequestDateTo filter, not only one dated at midnight.
        var asOfTicksEnd = asOf.AddDays(1).AddTicks(-1);

        var rootId = await GetRootAccountIdAsync("InsurerReceivable");
        if (rootId is null)
            return Result.Ok(new ArAgingReportDto { AsOf = asOf }).ToResultDto();

        var subtreeIds = await AccountTreeBuilder.GetSubtreeAccountIdsAsync(_accountRepository, rootId.Value, false);
        var payerRows = await
            (await _accountRepository.GetQueryableAsync())
            .Where(a => subtreeIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Code, a.EnglishName })
            .ToListAsync();

        if (payerRows.Count == 0)
            return Result.Ok(new ArAgingReportDto { AsOf = asOf }).ToResultDto();

        var payerIds = payerRows.Select(p => p.Id).ToList();

        var txQueryResult = await _journalManager.CreateFilteredQuery(new Args.Journal.JournalCreateFilteredQueryArgs { RequestDateTo = asOfTicksEnd });
        var journals = txQueryResult.Value.AsNoTracking();

        var txRows = await journals
            .Where(j => payerIds.Contains(j.AccountId))
            .Select(j => new { j.AccountId, j.RequestDate, j.Debit, j.Credit })
            .ToListAsync();

        // A lookup returns an empty sequence for an account with no journals, so those accounts
        // age to zero and are then skipped.
        var byAccount = txRows.ToLookup(r => r.AccountId);

        var lines = new List<ArAgingLineDto>();
        
        foreach (var a in payerRows)
        {
            var aging = AgePayerOpenItems(byAccount[a.Id].Select(r => (r.RequestDate, r.Debit, r.Credit)), asOf);
            var total = Math.Round(aging.Current + aging.Days31To60 + aging.Days61To90 + aging.Over90, 5);
            // Drops balances that would show as zero at two decimals: a total of 0.004 is dropped,
            // while 0.005 or -0.01 is kept.
            if (Math.Abs(total) < 0.005m) continue;

            lines.Add(new ArAgingLineDto
            {
                AccountId = a.Id,
                Code = a.Code,
                EnglishName = a.EnglishName,
                Current = Math.Round(aging.Current, 5),
                Days31To60 = Math.Round(aging.Days31To60, 5),
                Days61To90 = Math.Round(aging.Days61To90, 5),
                Over90 = Math.Round(aging.Over90, 5),
                Total = total,
            });
        }

        // The largest balances come first, and net credit balances sort to the end.
        var sortedLines = lines
            .OrderByDescending(x => x.Total)
            .ToList();

        // The totals are summed from the already rounded line values, so each total matches the
        // sum of the displayed lines.
        return Result.Ok(new ArAgingReportDto
        {
            AsOf = asOf,
            Lines = sortedLines,
            TotalCurrent = Math.Round(sortedLines.Sum(x => x.Current), 5),
            TotalDays31To60 = Math.Round(sortedLines.Sum(x => x.Days31To60), 5),
            TotalDays61To90 = Math.Round(sortedLines.Sum(x => x.Days61To90), 5),
            TotalOver90 = Math.Round(sortedLines.Sum(x => x.Over90), 5),
            GrandTotal = Math.Round(sortedLines.Sum(x => x.Total), 5),
        }).ToResultDto();
    }
}
