/*
 * Reads a Graph API HTTP response into its body text and a MetaGraphError parsed from the status
 * code and body. ReadSuccessBodyAsync chains ReadAsync and LogFailure: on success it returns the
 * body, and on failure it logs the error and throws. LogFailure writes only the error's log
 * message, and the exception carries only its user message.
 */
using SELSAREN.Shared.Contracts.WhatsApp;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>Reads Meta Graph responses and logs failures without leaking API bodies.</summary>
public static class MetaGraphResponse
{
    public static async Task<(string Body, MetaGraphError Error)> ReadAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(response);

        // The whole body is buffered as a string before parsing, because MetaGraphError.Parse
        // needs both the numeric status and the body text.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var error = MetaGraphError.Parse((int)response.StatusCode, body);
        return (body, error);
    }

    public static void LogFailure(
        ILogger logger,
        string operation,
        MetaGraphError error)
    {
        ArgumentNullException.ThrowIfNull(logger);
        if (!error.IsFailure)
            return;

        // Status 500 and above is logged as an error and anything lower as a warning. Responses
        // that are not failures return earlier and are never logged.
        if (error.StatusCode >= 500)
        {
            logger.LogError("WhatsApp Graph {Operation} failed. {GraphError}", operation, error.LogMessage);
        }
        else
        {
            logger.LogWarning("WhatsApp Graph {Operation} failed. {GraphError}", operation, error.LogMessage);
        }
    }

    public static async Task<string> ReadSuccessBodyAsync(
        HttpResponseMessage response,
        ILogger logger,
        string operation,
        CancellationToken cancellationToken = default)
    {
        var (body, error) = await ReadAsync(response, cancellationToken);
        if (!error.IsFailure)
            return body;

        LogFailure(logger, operation, error);
        // The exception message is built only from the operation name and UserMessage, so the raw
        // body text never reaches the caller.
        throw new ProviderException($"{operation}: {error.UserMessage}");
    }
}
