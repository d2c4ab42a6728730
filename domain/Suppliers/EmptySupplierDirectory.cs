using System.Collections.Concurrent;

namespace RenneVel.GeneralLedger.Suppliers;

/// <summary>
/// Stand-in for the supplier master, which is owned outside the general ledger: the directory
/// starts empty and keeps, for the life of the process, the suppliers saved to it, one per code
/// (codes compared ignoring case). Saving a known code refreshes it and keeps its id.
/// </summary>
public class EmptySupplierDirectory : ISupplierDirectory
{
    private static readonly ConcurrentDictionary<string, SupplierDirectoryEntryDto> Suppliers = new(StringComparer.OrdinalIgnoreCase);

    public Task<List<SupplierDirectoryEntryDto>> GetByCodesAsync(List<string> codes) =>
        Task.FromResult(codes.Select(c => Suppliers.TryGetValue(c, out var s) ? s : null).OfType<SupplierDirectoryEntryDto>().ToList());

    public Task SaveAsync(List<SupplierDirectorySaveRowDto> rows)
    {
        foreach (var row in rows)
        {
            Suppliers.AddOrUpdate(row.Code,
                code => new SupplierDirectoryEntryDto { Id = Guid.NewGuid(), Code = code, Name = row.Name },
                (_, known) => new SupplierDirectoryEntryDto { Id = known.Id, Code = known.Code, Name = row.Name });
        }
        return Task.CompletedTask;
    }
}
