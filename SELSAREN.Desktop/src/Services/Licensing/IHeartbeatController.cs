/*
 * Starts and stops a heartbeat; DeviceAccessLost carries an Error to its subscribers.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Licensing;

public interface IHeartbeatController
{
    void Start();
    void Stop();
    bool IsRunning { get; }

    event EventHandler<Error>? DeviceAccessLost;
}
