/*
 * Reports this machine to the platform and mirrors the platform's answer in the local device
 * state. Register and heartbeat each derive the machine identity and post it with the application
 * version. On success each loads the stored state, or starts one under that identity, and saves
 * the fields the answer sets. Clearing resets only the registration fields of state that is
 * already stored.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Abstractions.System;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Contracts.Requests.Device;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Licensing;

/// <summary>
/// The local device state changes only on what the platform answered, so a failed call never marks
/// the device registered or moves the last heartbeat time that Home shows.
/// </summary>
public sealed class DeviceRegistrationService : IDeviceRegistrationService
{
    private readonly PlatformApiClient _apiClient;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;
    private readonly IApplicationInfo _applicationInfo;
    private readonly ISessionService _sessionService;
    private readonly ILocalDeviceStateStore _deviceStateStore;

    public DeviceRegistrationService(
        PlatformApiClient apiClient,
        IDeviceIdentityProvider deviceIdentityProvider,
        IApplicationInfo applicationInfo,
        ISessionService sessionService,
        ILocalDeviceStateStore deviceStateStore)
    {
        _apiClient = apiClient;
        _deviceIdentityProvider = deviceIdentityProvider;
        _applicationInfo = applicationInfo;
        _sessionService = sessionService;
        _deviceStateStore = deviceStateStore;
    }

    public async Task<Result<DeviceDto>> RegisterAsync(CancellationToken cancellationToken = default)
    {
        // The identity is derived on every call, but it reaches the local state only when none is
        // stored yet, because a stored record is reused as it is.
        var deviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken);
        // OrganizationId is null when there is no current session, so the device is then
        // registered without an organization.
        var request = new RegisterDeviceRequest
        {
            DeviceId = deviceId,
            DeviceName = Environment.MachineName,
            OperatingSystem = Environment.OSVersion.VersionString,
            ApplicationVersion = _applicationInfo.Version,
            OrganizationId = _sessionService.Current?.OrganizationId
        };
        var result = await _apiClient.PostAsync<RegisterDeviceRequest, DeviceDto>("/api/v1/devices/register", request, cancellationToken);
        if (result.IsSuccess)
        {
            var state = await GetStateAsync(deviceId, cancellationToken);
            state.IsRegistered = true;
            // A success that carries no device body still marks the device registered, with a null
            // platform id.
            state.PlatformDeviceId = result.Value?.Id;
            await _deviceStateStore.SaveAsync(state, cancellationToken);
        }

        return result;
    }

    public async Task<Result<DeviceDto>> HeartbeatAsync(CancellationToken cancellationToken = default)
    {
        var deviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken);
        // Status is always sent as the name Active, whatever the local state holds.
        var request = new HeartbeatRequest
        {
            DeviceId = deviceId,
            TimestampUtc = DateTimeOffset.UtcNow,
            ApplicationVersion = _applicationInfo.Version,
            Status = nameof(DeviceStatus.Active)
        };
        var result = await _apiClient.PostAsync<HeartbeatRequest, DeviceDto>("/api/v1/devices/heartbeat", request, cancellationToken);
        if (result.IsSuccess)
        {
            var state = await GetStateAsync(deviceId, cancellationToken);
            // The platform's own heartbeat time is preferred. If it returns none, the time this
            // device stamped on the request is stored instead.
            state.LastHeartbeatUtc = result.Value?.LastHeartbeatUtc ?? request.TimestampUtc;
            await _deviceStateStore.SaveAsync(state, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// The machine identity stays: it names this machine, not its registration.
    /// </summary>
    public async Task ClearRegistrationAsync(CancellationToken cancellationToken = default)
    {
        var state = await _deviceStateStore.GetAsync(cancellationToken);
        // With no stored state nothing is written, so clearing never creates an empty record.
        if (state is null)
        {
            return;
        }

        state.IsRegistered = false;
        state.PlatformDeviceId = null;
        state.LastHeartbeatUtc = null;
        await _deviceStateStore.SaveAsync(state, cancellationToken);
    }

    /// <summary>
    /// Returns the stored state unchanged, or a new one that carries only the given identity when
    /// the store has none.
    /// </summary>
    private async Task<LocalDeviceState> GetStateAsync(string deviceId, CancellationToken cancellationToken)
        => await _deviceStateStore.GetAsync(cancellationToken) ?? new LocalDeviceState { MachineIdentity = deviceId };
}
