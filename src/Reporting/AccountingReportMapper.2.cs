/*
 * Turns a revenue-and-collections summary into a fixed list of six lines and wraps the summary
 * together with those lines in a report object. ToReport calls ToLines, so the line order in the
 * report always follows the order listed there. ToLine builds a single line from a key and metric
 * chosen by the caller.
 */
using System.Collections.Generic;
using RenneVel.GeneralLedger.Reporting;

namespace RenneVel.GeneralLedger.Reporting;

public static class AccountingReportMapper
{
    public static RevenueCollectionsLineDto ToLine(string key, string metric, decimal amount)
    {
        return new RevenueCollectionsLineDto(key, metric, amount);
    }

    /// <summary>
    /// Each line uses the same text for its key and its metric.
    /// </summary>
    public static List<RevenueCollectionsLineDto> ToLines(this RevenueCollectionsSummaryDto summary)
    {
        return new List<RevenueCollectionsLineDto>
        {
            new RevenueCollectionsLineDto("GrossRevenue", "GrossRevenue", summary.GrossRevenue),
            new RevenueCollectionsLineDto("Refunds", "Refunds", summary.Refunds),
            new RevenueCollectionsLineDto("Discount", "Discount", summary.Discount),
            new RevenueCollectionsLineDto("ContractualAdjustment", "ContractualAdjustment", summary.ContractualAdjustment),
            new RevenueCollectionsLineDto("NetRevenue", "NetRevenue", summary.NetRevenue),
            new RevenueCollectionsLineDto("Collections", "Collections", summary.Collections)
        };
    }

    public static RevenueCollectionsReportDto ToReport(this RevenueCollectionsSummaryDto summary)
    {
        return new RevenueCollectionsReportDto(
            summary,
            summary.ToLines()
        );
    }
}
