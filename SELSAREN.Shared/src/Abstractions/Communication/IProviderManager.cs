/*
 * Resolves a communication provider by string name, lists the names available and validates the
 * providers together.
 */
namespace SELSAREN.Shared.Abstractions.Communication;

public interface IProviderManager
{
    ICommunicationProvider ResolveProvider(
        string providerName);

    IReadOnlyCollection<string> GetAvailableProviders();

    Task<bool> ValidateProvidersAsync(
        CancellationToken cancellationToken = default);
}
