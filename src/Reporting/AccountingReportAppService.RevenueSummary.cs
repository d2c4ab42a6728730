/*
 * Computes summary totals by resolving root accounts into lists of account ids, building one
 * journal query filtered by date range and branch scope, and then running a separate sum query
 * over it for each total. Only a missing revenue or discount root ends the call with a failed
 * result. The contractual adjustment root is optional, and the receptionist lookup result is
 * passed on without a check. Net revenue is derived from the separate sums before rounding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Journal;
using FluentResults;
using Microsoft.EntityFrameworkCore;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
    /// <summary>
    /// The default branch scope is passed through to the journal filter unchanged.
    /// </summary>
    private async Task<Result<RevenueCollectionsSummaryDto>> BuildRevenueSummaryAsync(
        DateTime dateFrom,
        DateTime dateTo,
        BranchScope branchScope = default)
    {
        // Both required roots are checked before any journal query runs, so a failure here costs
        // no ledger reads.
        var revenueAccountId = await GetRootAccountIdAsync("RevenueAccount");
        if (!revenueAccountId.HasValue)
            return Result.Fail<RevenueCollectionsSummaryDto>("Root account 'RevenueAccount' not found");

        var discountAccountId = await GetRootAccountIdAsync("DiscountAccount");
        if (!discountAccountId.HasValue)
            return Result.Fail<RevenueCollectionsSummaryDto>("Root account 'DiscountAccount' not found");

        // No presence check is made here; the child-id lookup receives the result as it is.
        var receptionistAccountId = await GetRootAccountIdAsync("ReceptionistAccount");
        var collectionAccountIds = await GetReceptionistChildAccountIdsAsync(receptionistAccountId);

        var revenueAccountIds = await GetSubtreeAccountIdsAsync(revenueAccountId.Value);
        var discountAccountIds = await GetSubtreeAccountIdsAsync(discountAccountId.Value);

        // These make the range whole days: the start is midnight of dateFrom, and the end is the
        // next midnight after dateTo, minus one tick. For example, a dateTo at 15:30 becomes
        // 23:59:59.9999999 of that same day.
        var dateFromUtc = dateFrom.Date;
        var dateToExclusiveUtc = dateTo.Date.AddDays(1);

        // Filter journals by request date range and the given branch scope
        var queryResult = await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
        {
            RequestDateFrom = dateFromUtc,
            RequestDateTo = dateToExclusiveUtc.AddTicks(-1),
            BranchIds = branchScope.BranchIds,
            IncludeUnassignedBranch = branchScope.IncludeUnassigned,
        });

        // Each total below reuses this read-only query as its own database round trip.
        var baseQuery = queryResult.Value.AsNoTracking();

        // Revenue = sum of Credit on accounts in REV subtree
        var revenue = await baseQuery
            .Where(j =>
                revenueAccountIds.Contains(j.AccountId) &&
                j.Credit > 0)
            .SumAsync(j => (decimal?)j.Credit) ?? 0m;

        // Refunds = sum of Refund journal entries (credit on refund accounts within REV subtree)
        var totalRefunds = await baseQuery
            .Where(j =>
                revenueAccountIds.Contains(j.AccountId) &&
                j.Credit > 0 &&
                j.Notes != null &&
                j.Notes.StartsWith(RefundNotePrefix))
            .SumAsync(j => (decimal?)j.Credit) ?? 0m;

        // Discounts = sum of Debit on accounts in DISC subtree (dynamic — any new discount type counted)
        var discountAmount = await baseQuery
            .Where(j =>
                discountAccountIds.Contains(j.AccountId) &&
                j.Debit > 0)
            .SumAsync(j => (decimal?)j.Debit) ?? 0m;

        // Contractual Adjustments — separate from Discount
        var adjustmentAccountId = await GetRootAccountIdAsync("ContractualAdjustment");
        // When the optional root is absent, the list is empty and the adjustment total stays zero.
        var contractualAdjustmentIds = adjustmentAccountId.HasValue
            ? await GetSubtreeAccountIdsAsync(adjustmentAccountId.Value)
            : new List<Guid>();

        var adjustmentAmount = 0m;
        // An empty id list would sum to zero anyway, so skipping the query only saves a round
        // trip.
        if (contractualAdjustmentIds.Count > 0)
        {
            adjustmentAmount = await baseQuery
                .Where(j =>
                    contractualAdjustmentIds.Contains(j.AccountId) &&
                    j.Debit > 0)
                .SumAsync(j => (decimal?)j.Debit) ?? 0m;
        }

        // Total Collections = sum of Debit on receptionist collection child accounts
        var totalCollections = 0m;
        if (collectionAccountIds.Count > 0)
        {
            totalCollections = await baseQuery
                .Where(j =>
                    collectionAccountIds.Contains(j.AccountId) &&
                    j.Debit > 0)
                .SumAsync(j => (decimal?)j.Debit) ?? 0m;
        }

        // Refund credits pass the same filter as revenue, so they are already inside revenue and
        // are removed here. For example, revenue 1000 that includes 100 in refunds, with discounts
        // 50 and adjustments 20, gives a net of 830.
        var netRevenue         = revenue - totalRefunds - discountAmount - adjustmentAmount;

        // Each value is rounded to 5 places independently, so the rounded parts may not add up
        // exactly to the rounded net.
        return Result.Ok(new RevenueCollectionsSummaryDto(
            Math.Round(revenue,         5),
            Math.Round(totalRefunds,    5),
            Math.Round(discountAmount,  5),
            Math.Round(adjustmentAmount, 5),
            Math.Round(netRevenue,      5),
            Math.Round(totalCollections, 5)));
    }
}
