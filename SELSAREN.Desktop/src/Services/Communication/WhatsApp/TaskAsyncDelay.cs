/*
 * Zero or negative delays complete immediately, skipping Task.Delay, which rejects most negative
 * spans.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public sealed class TaskAsyncDelay : IAsyncDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default) =>
        delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, cancellationToken);
}
