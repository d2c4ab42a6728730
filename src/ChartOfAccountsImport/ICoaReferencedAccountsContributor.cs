namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>Asks a module which source accounts it needs the CoA to contain and how to import them.</summary>
public interface ICoaReferencedAccountsContributor
{
    Task<IReadOnlyList<CoaReferencedAccount>> GetReferencedAccountsAsync();
}
