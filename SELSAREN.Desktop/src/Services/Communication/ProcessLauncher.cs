/*
 * Hands a file name or URL to the operating-system shell and returns at once without waiting for
 * the process. Cancellation is checked only before starting.
 */
using System.Diagnostics;

namespace SELSAREN.Desktop.Services.Communication;

public sealed class ProcessLauncher : IProcessLauncher
{
    public Task StartAsync(string fileName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = true,
        });

        return Task.CompletedTask;
    }
}
