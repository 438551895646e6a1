namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>Seam over <see cref="Task.Delay(TimeSpan, CancellationToken)"/> for human-timing tests.</summary>
public interface IAsyncDelay
{
    /// <summary>
    /// Must respect cancellation so a batch can be stopped during a wait.
    /// </summary>
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default);
}
