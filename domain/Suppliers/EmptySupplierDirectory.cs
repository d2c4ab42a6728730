namespace RenneVel.GeneralLedger.Suppliers;

/// <summary>The directory when no supplier service is joined: it knows no supplier and keeps none.</summary>
public class EmptySupplierDirectory : ISupplierDirectory
{
    public Task<List<SupplierDirectoryEntryDto>> GetByCodesAsync(List<string> codes) =>
        Task.FromResult(new List<SupplierDirectoryEntryDto>());

    public Task SaveAsync(List<SupplierDirectorySaveRowDto> rows) => Task.CompletedTask;
}
