/*
 * Extension methods turn a revenue-and-collections summary into six named report lines and wrap
 * the summary with those lines as a report. Amounts are copied unchanged; nothing is recomputed.
 */
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace RenneVel.GeneralLedger.Reporting;

public static class AccountingReportMapper
{
    /// <summary>
    /// Key and metric are taken as given, unlike ToLines where both are the property name.
    /// </summary>
    public static RevenueCollectionsLineDto ToLine(string key, string metric, decimal amount)
    {
        return new RevenueCollectionsLineDto(key, metric, amount);
    }

    public static List<RevenueCollectionsLineDto> ToLines(this RevenueCollectionsSummaryDto summary)
    {
        // Lines always come in this order; key and metric both hold the property name, e.g. the
        // first is "GrossRevenue" with the summary's GrossRevenue amount.
        return new List<RevenueCollectionsLineDto>
        {
            new(
                key: nameof(summary.GrossRevenue),
                metric: nameof(summary.GrossRevenue),
                amount: summary.GrossRevenue
            ),
            new(
                key: nameof(summary.Refunds),
                metric: nameof(summary.Refunds),
                amount: summary.Refunds
            ),
            new(
                key: nameof(summary.Discount),
                metric: nameof(summary.Discount),
                amount: summary.Discount
            ),
            new(
                key: nameof(summary.ContractualAdjustment),
                metric: nameof(summary.ContractualAdjustment),
                amount: summary.ContractualAdjustment
            ),
            new(
                key: nameof(summary.NetRevenue),
                metric: nameof(summary.NetRevenue),
                amount: summary.NetRevenue
            ),
            new(
                key: nameof(summary.Collections),
                metric: nameof(summary.Collections),
                amount: summary.Collections
            )
        };
    }

    public static RevenueCollectionsReportDto ToReport(this RevenueCollectionsSummaryDto summary)
    {
        // The report carries both the summary and its lines, built from the summary's values at
        // this call.
        return new RevenueCollectionsReportDto(
            summary: summary,
            lines: summary.ToLines()
        );
    }
}
