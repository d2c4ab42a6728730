namespace RenneVel.GeneralLedger.RevenueMapping;

/// <summary>
/// Resolves which COA account a contribution record posts to — the ONLY piece of mapping the
/// revenue engine needs. Implementations look the account up (by identifier) among the nodes the
/// chart-of-accounts converter generated from the source chart; they own the lookup conventions
/// (per-modality vs. single-bucket).
/// </summary>
public interface IRevenueAccountResolver
{
    /// <summary>True when ResolveAsync varies per modality group (so callers must supply one).</summary>
    Task<bool> IsPerModalityGroupAsync();

    /// <summary>
    /// The revenue account for a record. isInsurer True = insurance portion (partner-specific
    /// chain), false = cash portion (the CoA's cash-payment account keeps its OWN node, PMS 1931c,
    /// so cash records never share the insurance aggregate account). modalityGroupId is required
    /// when IsPerModalityGroupAsync() is true and ignored otherwise.
    /// </summary>
    Task<Guid?> ResolveAsync(Guid? modalityGroupId, bool isInsurer);

    /// <summary>
    /// The lab revenue account's source pms_code ("4321c") — the RevenueType rule source string.
    /// </summary>
    Task<string?> GetLabRevenueAccountCodeAsync();

    /// <summary>
    /// The lab revenue account itself (converter identifier revenue_lab), or null when unresolved.
    /// Labs are a revenue DISPOSITION (modality-5-shaped) — this account posts to both legs.
    /// </summary>
    Task<Guid?> ResolveLabAsync();
}
