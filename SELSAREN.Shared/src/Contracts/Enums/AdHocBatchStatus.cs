namespace SELSAREN.Shared.Contracts.Enums;

/// <summary>
/// Batch status. A batch that completes with some rows failed has its own value rather than plain
/// Completed.
/// </summary>
public enum AdHocBatchStatus
{
    Draft = 1,
    Queued = 2,
    Sending = 3,
    Completed = 4,
    CompletedWithFailures = 5,
    Cancelled = 6,
    /// <summary>
    /// Held back by the sending gate; the queue resumes it as Sending.
    /// </summary>
    Paused = 7
}
