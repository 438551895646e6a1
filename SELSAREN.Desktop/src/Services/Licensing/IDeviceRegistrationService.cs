using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Licensing;

/// <summary>
/// Registration binds this device; heartbeats keep it active.
/// </summary>
public interface IDeviceRegistrationService
{
    /// <summary>Registers this device and returns the resulting <see cref="DeviceDto"/>.</summary>
    Task<Result<DeviceDto>> RegisterAsync(CancellationToken cancellationToken = default);

    /// <summary>Sends a device heartbeat.</summary>
    Task<Result<DeviceDto>> HeartbeatAsync(CancellationToken cancellationToken = default);

    /// <summary>Clears the local device registration.</summary>
    Task ClearRegistrationAsync(CancellationToken cancellationToken = default);
}
