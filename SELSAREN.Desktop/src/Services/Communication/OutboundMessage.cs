/*
 * Init-only message handed through ProviderManager.ExecuteAsync to a provider's SendAsync.
 * Metadata holds provider-specific string keys.
 */
namespace SELSAREN.Desktop.Services.Communication;

public sealed class OutboundMessage
{
    public required string Recipient { get; init; }

    public required string Body { get; init; }

    public required string ProviderName { get; init; }

    public string? CorrelationId { get; init; }

    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}
