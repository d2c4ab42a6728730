/*
 * Enumerations for batch kind, batch status and line kind, plus the posting reference built for
 * each batch kind. A reference is a three-letter prefix and a colon followed by the id in "N"
 * format: 32 hex digits with no hyphens, 36 characters in all. The same id always yields the same
 * text, and the three kinds never share a prefix.
 */
namespace RenneVel.GeneralLedger.OpeningBalance;

public enum OpeningBalanceBatchKind
{
    TrialBalance = 1,
    CutoverZero,
    PatientReconciliation
}

public enum OpeningBalanceBatchStatus
{
    Draft = 1,
    Posted,
    Reversed
}

public enum OpeningBalanceBatchLineKind
{
    Normal = 1,
    Rounding
}

/// <summary>The deterministic posting reference of a batch, by its kind.</summary>
public static class OpeningBalanceBatchConsts
{
    public static string TrialBalanceReferenceOf(Guid id) => "OBB:" + id.ToString("N");

    public static string CutoverZeroReferenceOf(Guid id) => "OBZ:" + id.ToString("N");

    public static string PatientReconciliationReferenceOf(Guid id) => "OBR:" + id.ToString("N");
}
