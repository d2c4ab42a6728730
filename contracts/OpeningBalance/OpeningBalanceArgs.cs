/*
 * Argument object for one opening-balance batch line, with the same properties as
 * OpeningBalanceBatchLineDto: line number, kind, account reference, amounts, party, branch, notes
 * and issue.
 */
using RenneVel.GeneralLedger.Journal;

namespace RenneVel.GeneralLedger.OpeningBalance;

public class OpeningBalanceBatchLineArgs
{
    public int LineNumber { get; set; }
    public OpeningBalanceBatchLineKind Kind { get; set; }
    public string? AccountCode { get; set; }
    public string? AccountName { get; set; }
    public Guid? AccountId { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public JournalPartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public Guid? BranchId { get; set; }
    public string? Notes { get; set; }
    public string? Issue { get; set; }
}
