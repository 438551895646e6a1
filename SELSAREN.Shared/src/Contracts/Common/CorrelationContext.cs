/*
 * Carries a correlation ID with its optional parent ID and source.
 */
namespace SELSAREN.Shared.Contracts.Common;

public record CorrelationContext
{
    public string CorrelationId { get; init; } = string.Empty;
    public string? ParentCorrelationId { get; init; }
    public string? Source { get; init; }
}
