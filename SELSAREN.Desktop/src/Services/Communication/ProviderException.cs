/*
 * Provider failure exception. Deriving from InvalidOperationException lets existing handlers for
 * that type catch it.
 */
namespace SELSAREN.Desktop.Services.Communication;

public sealed class ProviderException : InvalidOperationException
{
    public ProviderException(string message)
        : base(message)
    {
    }

    public ProviderException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
