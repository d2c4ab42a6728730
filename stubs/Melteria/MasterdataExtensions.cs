// Stand-in for Melteria.Masterdata.Extensions (outside code, not served): sorting by a
// "Property [asc|desc]" text and paging of a query.
using System.Linq.Dynamic.Core;

namespace Melteria.Masterdata.Extensions;

public static class QueryableExtensions
{
    public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string? sorting) =>
        string.IsNullOrWhiteSpace(sorting) ? query : query.OrderBy(sorting);

    public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> query, int skipCount, int maxResultCount) =>
        query.Skip(skipCount).Take(maxResultCount);
}
