/*
 * Pairs a Result<T> with a success flag, failure text and correlation ID; Failure negates Success.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Shared.Contracts.Common;

public record ApiResponse<T>
{
    public bool Success { get; init; }
    public bool Failure => !Success;
    public string? FailureMessage { get; init; }
    public string? CorrelationId { get; init; }
    public Result<T> Result { get; init; } = null!;
}
