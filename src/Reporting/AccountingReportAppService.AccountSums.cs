/*
 * Totals journal debits and credits per account in one grouped database query, returning them
 * keyed by account id; callers filter the query first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Journal;
using Microsoft.EntityFrameworkCore;
namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
    private static async Task<Dictionary<Guid, AccountSum>> SumByAccountAsync(IQueryable<JournalEntity> query)
    {
        // A group whose entries all lack a debit or credit sums to null, which becomes 0.
        var grouped = await query
            .GroupBy(j => j.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => (decimal?)x.Debit) ?? 0m,
                Credit = g.Sum(x => (decimal?)x.Credit) ?? 0m
            })
            .ToListAsync();

        // Grouping makes keys unique; accounts without entries are absent, so an empty query
        // yields an empty dictionary.
        return grouped.ToDictionary(
            x => x.AccountId,
            x => new AccountSum(x.Debit, x.Credit));
    }
}
