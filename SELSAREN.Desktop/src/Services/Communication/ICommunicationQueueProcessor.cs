/*
 * Enqueues pending steps and processes due jobs; processing returns an int inside its Result.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Communication;

public interface ICommunicationQueueProcessor
{
    Task<Result> EnqueuePendingStepsAsync(CancellationToken cancellationToken = default);
    Task<Result<int>> ProcessDueJobsAsync(CancellationToken cancellationToken = default);
}
