/*
 * Requests or releases keep-awake and reports whether it is active.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public interface ISystemPowerService
{
    bool IsKeepAwakeActive { get; }
    void RequestKeepAwake();
    void ReleaseKeepAwake();
}
