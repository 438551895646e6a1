/*
 * Turns an exception into a message for the user: provider failures are logged as warnings and
 * return their own text, and anything else is logged as an error and returns a generic retry
 * prompt.
 */
using SELSAREN.Desktop.Services.Communication;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Infrastructure;

public sealed class ExceptionManager(ILogger<ExceptionManager> logger) : IExceptionManager
{
    public string Handle(Exception exception, string? context = null)
    {
        if (exception is ProviderException providerException)
        {
            logger.LogWarning(exception, "Provider failure. Context={Context}", context ?? "unspecified");
            return providerException.Message;
        }

        logger.LogError(exception, "Unexpected desktop failure. Context={Context}", context ?? "unspecified");
        return "Something went wrong. Please try again.";
    }
}
