/*
 * Checks how ApiEnvelopeMapper turns platform replies into results. A server error keeps its code,
 * message and type, and an empty error falls back to code "validation_error" with the envelope's
 * FailureMessage. Without an inner result, the outer Success flag decides, and a null envelope
 * fails with EmptyResponseMessage. UnexpectedResponse maps an HTTP status to a code and an error
 * type, and puts the numeric status in the message.
 */
using System.Net;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Shared.Results;

namespace SELSAREN.Tests;

/// <summary>
/// Every platform reply passes through ApiEnvelopeMapper; sign-in and the licence routing read the
/// codes and types it produces.
/// </summary>
public sealed class ApiEnvelopeTests
{
    [Fact]
    public void Server_error_keeps_code_and_message_and_falls_back_to_failure_message()
    {
        var withMessage = ApiEnvelopeMapper.ToResult(new ApiEnvelope<string>
        {
            Result = new ApiResultEnvelope<string>
            {
                IsSuccess = false,
                Error = new ApiErrorEnvelope { Code = "invalid_credentials", Message = "Invalid e-mail or password.", Type = ErrorType.Authentication },
            },
        });
        // The inner error has no code and no message, so the code becomes "validation_error" and
        // the text comes from the outer FailureMessage.
        var blank = ApiEnvelopeMapper.ToResult(new ApiEnvelope<string>
        {
            FailureMessage = "Outer text",
            Result = new ApiResultEnvelope<string> { IsSuccess = false, Error = new ApiErrorEnvelope() },
        });

        Assert.Equal(("invalid_credentials", "Invalid e-mail or password.", ErrorType.Authentication), (withMessage.Error.Code, withMessage.Error.Message, withMessage.Error.Type));
        Assert.Equal(("validation_error", "Outer text"), (blank.Error.Code, blank.Error.Message));
    }

    [Fact]
    public void Missing_inner_result_is_decided_by_the_outer_flag()
    {
        Assert.True(ApiEnvelopeMapper.ToResult(new ApiEnvelope<object> { Success = true }).IsSuccess);
        // With no envelope at all, the result is a failure whose message is the mapper's
        // EmptyResponseMessage.
        var failed = ApiEnvelopeMapper.ToResult<object>(null);
        Assert.Equal(ApiEnvelopeMapper.EmptyResponseMessage, failed.Error.Message);
    }

    /// <summary>
    /// Of these four statuses, only 401 gets "authentication_required". The other three keep
    /// "validation_error" and differ only in their ErrorType.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "authentication_required", ErrorType.Authentication)]
    [InlineData(HttpStatusCode.Forbidden, "validation_error", ErrorType.Authorization)]
    [InlineData(HttpStatusCode.NotFound, "validation_error", ErrorType.NotFound)]
    [InlineData(HttpStatusCode.BadGateway, "validation_error", ErrorType.System)]
    public void Unreadable_reply_maps_status_to_code_and_type(HttpStatusCode status, string code, ErrorType type)
    {
        var result = ApiEnvelopeMapper.UnexpectedResponse<object>(status);

        Assert.Equal((code, type), (result.Error.Code, result.Error.Type));
        // For example, BadGateway must put "502" somewhere in the message text.
        Assert.Contains(((int)status).ToString(), result.Error.Message);
    }
}
