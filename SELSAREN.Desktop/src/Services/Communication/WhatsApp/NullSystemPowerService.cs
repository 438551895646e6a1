namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>No-op keep-awake that only tracks the requested state.</summary>
public sealed class NullSystemPowerService : ISystemPowerService
{
    public bool IsKeepAwakeActive { get; private set; }

    /// <summary>
    /// Not counted: one release clears the state however many requests came before.
    /// </summary>
    public void RequestKeepAwake() => IsKeepAwakeActive = true;

    public void ReleaseKeepAwake() => IsKeepAwakeActive = false;
}
