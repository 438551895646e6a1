/*
 * Describes the JSON shape of platform responses and turns it into the shared Result type. The
 * outer envelope carries a success flag, a failure message and a correlation id, and wraps an
 * inner result that holds either a value or an error. ToResult<T> trusts the inner result first
 * and falls back to the outer flag and message when the inner result is absent. The non-generic
 * ToResult reuses it and drops the value. UnexpectedResponse builds a failure from the HTTP status
 * alone when no usable envelope exists.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Api;

public sealed class ApiEnvelope<T>
{
    public bool Success { get; set; }
    public string? FailureMessage { get; set; }
    public string? CorrelationId { get; set; }
    public ApiResultEnvelope<T>? Result { get; set; }
}

public sealed class ApiResultEnvelope<T>
{
    public T? Value { get; set; }
    public bool IsSuccess { get; set; }
    public ApiErrorEnvelope? Error { get; set; }
}

public sealed class ApiErrorEnvelope
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public ErrorType Type { get; set; } = ErrorType.Failure;
}

public static class ApiEnvelopeMapper
{
    public const string EmptyResponseMessage = "Unexpected empty response from the platform.";

    public static Result<T> ToResult<T>(ApiEnvelope<T>? envelope)
    {
        // Covers both a null envelope and a missing inner result. Only an explicit outer Success
        // of true yields success, carrying default(T). Anything else becomes a validation failure.
        if (envelope?.Result == null)
        {
            if (envelope?.Success == true)
                return Result.Success<T>(default!);

            return Result.Failure<T>(new Error(
                "validation_error",
                envelope?.FailureMessage ?? EmptyResponseMessage,
                ErrorType.Validation));
        }

        if (envelope.Result.IsSuccess)
            return Result.Success(envelope.Result.Value!);

        var serverError = envelope.Result.Error;
        // Blank server codes fall back to "validation_error". A blank message falls back to the
        // outer FailureMessage, then to a generic text.
        var code = string.IsNullOrWhiteSpace(serverError?.Code) ? "validation_error" : serverError.Code;
        var message = !string.IsNullOrWhiteSpace(serverError?.Message)
            ? serverError.Message
            : envelope.FailureMessage ?? "The request failed.";
        var type = serverError?.Type ?? ErrorType.Failure;

        return Result.Failure<T>(new Error(code, message, type));
    }

    public static Result ToResult(ApiEnvelope<object>? envelope)
    {
        var result = ToResult<object>(envelope);
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }

    public static Result<T> UnexpectedResponse<T>(HttpStatusCode statusCode, string? detail = null)
    {
        var message = string.IsNullOrWhiteSpace(detail)
            ? $"Unexpected response from the platform (HTTP {(int)statusCode})."
            : detail;

        // Example: 401 maps to Authentication with code "authentication_required", which
        // AuthErrorMessages turns into a session-expired text. 500 maps to System with code
        // "validation_error".
        var errorType = statusCode switch
        {
            HttpStatusCode.Unauthorized => ErrorType.Authentication,
            HttpStatusCode.Forbidden => ErrorType.Authorization,
            HttpStatusCode.NotFound => ErrorType.NotFound,
            HttpStatusCode.Conflict => ErrorType.Conflict,
            _ => ErrorType.System
        };

        var code = statusCode == HttpStatusCode.Unauthorized ? "authentication_required" : "validation_error";

        return Result.Failure<T>(new Error(code, message, errorType));
    }
}
