/*
 * Holds an update check: a required current version string plus optional channel, platform and
 * device id, each with its own length cap.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Version;

public record CheckForUpdateRequest
{
    [Required]
    [MaxLength(64)]
    public string CurrentVersion { get; init; } = string.Empty;

    [MaxLength(32)]
    public string? Channel { get; init; }

    [MaxLength(64)]
    public string? Platform { get; init; }

    [MaxLength(256)]
    public string? DeviceId { get; init; }
}
