using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// A registered desktop as the platform knows it; register and heartbeat both answer with it.
/// </summary>
public record DeviceDto
{
    public string? Id { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public string? DeviceName { get; init; }
    public DeviceStatus Status { get; init; }
    public DateTimeOffset? LastHeartbeatUtc { get; init; }
}
