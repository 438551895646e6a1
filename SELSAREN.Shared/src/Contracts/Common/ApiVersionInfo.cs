/*
 * Describes an API version by label, optional UTC release date and notes.
 */
namespace SELSAREN.Shared.Contracts.Common;

public record ApiVersionInfo
{
    public string Version { get; init; } = string.Empty;
    public DateTimeOffset? ReleaseDateUtc { get; init; }
    public string? ReleaseNotes { get; init; }
}
