using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Device;

/// <summary>
/// Request for sending a device heartbeat.
/// </summary>
public record HeartbeatRequest
{
    /// <summary>
    /// Gets or sets the unique device identifier.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the heartbeat timestamp.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>
    /// Gets or sets the application version on the device.
    /// </summary>
    public string? ApplicationVersion { get; init; }

    /// <summary>
    /// Gets or sets the device status.
    /// </summary>
    public string? Status { get; init; }
}
