// Stand-in for Melteria.Shared.Common (outside code, not served): the result envelope that app services
// return, built from a FluentResults result, the paging and sorting helpers beside it, and a blank-text check.
using FluentResults;

namespace Melteria.Shared.Common;

public class ErrorDto : IError
{
    public string Message { get; set; } = string.Empty;

    public Dictionary<string, object> Metadata { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore]
    public List<IError> Reasons { get; } = new();
}

public class ResultDto
{
    public bool IsSuccess { get; set; }

    public List<ErrorDto> Errors { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFailed => !IsSuccess;
}

public class ResultDto<T> : ResultDto
{
    public T? Value { get; set; }
}

public static class ResultDtoExtensions
{
    public static ResultDto ToResultDto(this Result result) =>
        new() { IsSuccess = result.IsSuccess, Errors = ToErrorDtos(result.Errors) };

    public static ResultDto<T> ToResultDto<T>(this Result<T> result) => new()
    {
        IsSuccess = result.IsSuccess,
        Value = result.IsSuccess ? result.Value : default,
        Errors = ToErrorDtos(result.Errors)
    };

    private static List<ErrorDto> ToErrorDtos(IEnumerable<IError> errors) => errors
        .Select(e => new ErrorDto
        {
            Message = e.Message,
            Metadata = new Dictionary<string, object>(e.Metadata)
        })
        .ToList();
}

public static class PagedResultDtoExtensions
{
    /// <summary>Sorts by an ordering text such as "RequestDate desc" (through System.Linq.Dynamic.Core).</summary>
    public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, string ordering) =>
        System.Linq.Dynamic.Core.DynamicQueryableExtensions.OrderBy(query, ordering);

    /// <summary>A page of items with the total count of the unpaged query, as a successful result.</summary>
    public static ResultDto<Volo.Abp.Application.Dtos.PagedResultDto<T>> ToResultDto<T>(this List<T> items, long totalCount) =>
        new() { IsSuccess = true, Value = new Volo.Abp.Application.Dtos.PagedResultDto<T>(totalCount, items) };
}

public static class StringExtensions
{
    public static bool IsNotNullOrWhiteSpace(this string? value) => !string.IsNullOrWhiteSpace(value);
}
