namespace RenneVel.GeneralLedger.PagedResultToSelect2;

/// <summary>An id and text pair for a drop-down list, in the shape of a Select2 data item.</summary>
public class Select2Dto<TKey>(TKey id)
{
    public TKey Id { get; set; } = id;

    public string Text { get; set; } = string.Empty;
}
