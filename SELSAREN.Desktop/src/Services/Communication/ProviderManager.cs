/*
 * Registry of communication providers keyed by case-insensitive name. Messages are dispatched by
 * resolving the name and calling that provider's SendAsync.
 */
using SELSAREN.Shared.Abstractions.Communication;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Communication;

public sealed class ProviderManager : IProviderManager
{
    private readonly IReadOnlyDictionary<string, ICommunicationProvider> _providers;

    public ProviderManager(IEnumerable<KeyValuePair<string, ICommunicationProvider>> providers)
    {
        // Two registrations whose names differ only in case make ToDictionary throw
        // ArgumentException at construction.
        _providers = providers.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    public static ProviderManager FromProviders(params (string Name, ICommunicationProvider Provider)[] providers) =>
        new(providers.Select(pair => new KeyValuePair<string, ICommunicationProvider>(pair.Name, pair.Provider)));

    public ICommunicationProvider ResolveProvider(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName))
        {
            throw new ArgumentException("Provider name is required.", nameof(providerName));
        }

        // The requested name is trimmed, but registered keys are used exactly as given.
        if (_providers.TryGetValue(providerName.Trim(), out var provider))
        {
            return provider;
        }

        throw new InvalidOperationException($"Communication provider '{providerName}' is not registered.");
    }

    public IReadOnlyCollection<string> GetAvailableProviders() =>
        _providers.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Stops at the first provider that fails validation and skips the rest. An empty registry
    /// returns true.
    /// </summary>
    public async Task<bool> ValidateProvidersAsync(CancellationToken cancellationToken = default)
    {
        foreach (var provider in _providers.Values)
        {
            if (!await provider.ValidateConfigurationAsync(cancellationToken))
            {
                return false;
            }
        }

        return true;
    }

    public async Task ExecuteAsync(string providerName, OutboundMessage message, CancellationToken cancellationToken = default)
    {
        // An unknown name throws before any send is attempted.
        var provider = ResolveProvider(providerName);
        await provider.SendAsync(message, cancellationToken);
    }

    /// <summary>
    /// The key is the enum member name, so a provider registered under that spelling (case ignored)
    /// is the one found.
    /// </summary>
    public static string ToProviderKey(CommunicationProvider provider) => provider.ToString();
}
