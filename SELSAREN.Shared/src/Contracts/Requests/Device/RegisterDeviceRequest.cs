using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Device;

/// <summary>
/// Request for registering a device.
/// </summary>
public record RegisterDeviceRequest
{
    /// <summary>
    /// Gets or sets the unique device identifier.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the device name.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the device operating system.
    /// </summary>
    public string? OperatingSystem { get; init; }

    /// <summary>
    /// Gets or sets the application version installed on the device.
    /// </summary>
    public string? ApplicationVersion { get; init; }

    /// <summary>
    /// Gets or sets the organization identifier.
    /// </summary>
    public string? OrganizationId { get; init; }
}
