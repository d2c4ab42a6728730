/*
 * Gathers a plan's planned rows, park candidates, issues and row counts.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

public sealed class CoaImportPlan
{
    public List<CoaPlannedAccount> Accounts { get; set; } = new();
    public List<CoaExistingAccount> ParkCandidates { get; set; } = new();
    public List<CoaImportIssueDto> Issues { get; set; } = new();
    public int RowsRead { get; set; }
    public int RowsRejected { get; set; }
    /// <summary>
    /// Rescans Issues on each read; an empty list gives false, and only Error severity counts.
    /// </summary>
    public bool HasErrors => Issues.Any(i => i.Severity == CoaIssueSeverityEnum.Error);
}
