/*
 * Starts a process by file name asynchronously, with cancellation support.
 */
namespace SELSAREN.Desktop.Services.Communication;

public interface IProcessLauncher
{
    Task StartAsync(string fileName, CancellationToken cancellationToken = default);
}
