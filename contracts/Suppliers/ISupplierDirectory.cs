/*
 * Contract for the supplier directory, which is kept outside the ledger: the ledger reads
 * suppliers by code and sends rows to be saved.
 */
namespace RenneVel.GeneralLedger.Suppliers;

/// <summary>The suppliers that payables are kept against, owned outside the general ledger.</summary>
public interface ISupplierDirectory
{
    /// <summary>
    /// Takes a batch of codes in one call rather than one lookup per code.
    /// </summary>
    Task<List<SupplierDirectoryEntryDto>> GetByCodesAsync(List<string> codes);

    Task SaveAsync(List<SupplierDirectorySaveRowDto> rows);
}

public class SupplierDirectoryEntryDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable here, although each save row carries a non-null code.
    /// </summary>
    public string? Code { get; set; }

    public string Name { get; set; } = string.Empty;
}

public class SupplierDirectorySaveRowDto
{
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? TaxId { get; set; }

    public bool? IsVatRegistered { get; set; }

    public decimal? WhtPercent { get; set; }

    public string? PaymentMethod { get; set; }
}
