// Stand-in for Melteria.Shared.Common (outside code, not served): the result envelope that app services
// return, built from a FluentResults result.
using FluentResults;

namespace Melteria.Shared.Common;

public class ErrorDto
{
    public string Message { get; set; } = string.Empty;

    public Dictionary<string, object>? Metadata { get; set; }
}

public class ResultDto
{
    public bool IsSuccess { get; set; }

    public List<ErrorDto> Errors { get; set; } = new();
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
            Metadata = e.Metadata.Count == 0 ? null : new Dictionary<string, object>(e.Metadata)
        })
        .ToList();
}
