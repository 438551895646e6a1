using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Licensing;

/// <summary>
/// The loop runs for the host's whole life but beats only while started, so the start path decides
/// when a signed-in, licensed device reports in. A refusal that means this device may no longer
/// work is handed to DeviceAccessLost; anything else is logged and tried again on the next tick.
/// </summary>
public sealed class DeviceHeartbeatBackgroundService : BackgroundService, IHeartbeatController
{
    private readonly IDeviceRegistrationService _deviceRegistrationService;
    private readonly IOptions<HeartbeatOptions> _options;
    private readonly ILogger<DeviceHeartbeatBackgroundService> _logger;
    private volatile bool _isRunning;

    public DeviceHeartbeatBackgroundService(
        IDeviceRegistrationService deviceRegistrationService,
        IOptions<HeartbeatOptions> options,
        ILogger<DeviceHeartbeatBackgroundService> logger)
    {
        _deviceRegistrationService = deviceRegistrationService;
        _options = options;
        _logger = logger;
    }

    public event EventHandler<Error>? DeviceAccessLost;

    public bool IsRunning => _isRunning;

    public void Start() => _isRunning = true;

    public void Stop() => _isRunning = false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMinutes(_options.Value.IntervalMinutes), stoppingToken);
            if (_isRunning)
            {
                await BeatAsync(stoppingToken);
            }
        }
    }

    /// <summary>
    /// Exceptions are caught here because one escaping ExecuteAsync would stop the whole host.
    /// </summary>
    private async Task BeatAsync(CancellationToken stoppingToken)
    {
        try
        {
            var result = await _deviceRegistrationService.HeartbeatAsync(stoppingToken);
            if (result.IsSuccess)
            {
                return;
            }

            if (result.Error.Code is ErrorCodes.DeviceRevoked or ErrorCodes.DeviceNotFound or ErrorCodes.LicenseExpired or ErrorCodes.LicenseRevoked)
            {
                _logger.LogWarning("Heartbeat refused ({Code}): {Message}. Device access lost.", result.Error.Code, result.Error.Message);
                DeviceAccessLost?.Invoke(this, result.Error);
                return;
            }

            _logger.LogWarning("Heartbeat failed ({Code}): {Message}. Retrying on the next tick.", result.Error.Code, result.Error.Message);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Heartbeat failed. Retrying on the next tick.");
        }
    }
}
