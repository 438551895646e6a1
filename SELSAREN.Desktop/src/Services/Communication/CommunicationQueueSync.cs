/*
 * Aligns a workflow step instance with its communication queue items by changing both objects in
 * memory; nothing here saves them. EnsurePendingJob reuses, creates or cancels open jobs depending
 * on the step status. The requeue paths set the step back to pending and revive its newest
 * cancelled job, and fall back to EnsurePendingJob when there is none. Cancelling and reviving a
 * job each add a log row to it, so those changes leave a trace. The two date helpers convert
 * schedule times through the machine's local time zone.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Communication;

/// <summary>
/// Keeps workflow step statuses and communication queue rows aligned when sends, skips, or failures change.
/// </summary>
public static class CommunicationQueueSync
{
    /// <summary>
    /// Called for both pending and non-pending steps: a pending step ends up with an open job, and
    /// any other status cancels its open jobs.
    /// </summary>
    public static void EnsurePendingJob(
        WorkflowStepInstance stepInstance,
        WorkflowStepDefinition stepDefinition)
    {
        if (stepInstance.Status == WorkflowStepInstanceStatus.Pending)
        {
            // Only the first open job is refreshed, so repeated calls move its schedule instead of
            // adding a duplicate row.
            var existing = stepInstance.QueueItems.FirstOrDefault(job =>
                job.Status is CommunicationQueueStatus.Pending or CommunicationQueueStatus.Processing);

            if (existing is not null)
            {
                existing.ScheduledTime = stepInstance.ScheduledTime;
                // The provider is taken from the definition's action type, so a job follows a
                // changed action type.
                existing.Provider = stepDefinition.ActionType.ToString();
                return;
            }

            // A processed queue item already exists for this step; no new row is added.
            var hasProcessed = stepInstance.QueueItems.Any(job => job.Status == CommunicationQueueStatus.Completed);
            if (hasProcessed)
                return;

            // Reached only when the step has no open and no completed job; jobs in other states,
            // such as Cancelled, don't prevent a new row.
            stepInstance.QueueItems.Add(new CommunicationQueueItem
            {
                Id = Guid.NewGuid(),
                StepInstanceId = stepInstance.Id,
                Provider = stepDefinition.ActionType.ToString(),
                ScheduledTime = stepInstance.ScheduledTime,
                RetryCount = 0,
                Status = CommunicationQueueStatus.Pending
            });

            return;
        }

        // For example, a step that is Skipped loses its pending job here.
        CancelOpenJobs(stepInstance, "Cancelled before send.");
    }

    public static void CancelOpenJobs(WorkflowStepInstance stepInstance, string reason)
    {
        // Completed and already cancelled jobs are left as they are; only Pending and Processing
        // jobs change.
        var openJobs = stepInstance.QueueItems.Where(job =>
            job.Status is CommunicationQueueStatus.Pending or CommunicationQueueStatus.Processing);

        foreach (var job in openJobs)
        {
            job.Status = CommunicationQueueStatus.Cancelled;
            // The cancellation is logged as Failed with the reason as the response, so when the
            // job's provider is WhatsAppApi it counts as a failure in the monthly stats.
            job.Logs.Add(new CommunicationLog
            {
                Id = Guid.NewGuid(),
                QueueId = job.Id,
                Provider = job.Provider,
                Status = CommunicationLogStatus.Failed,
                Response = reason,
                CreatedOn = DateTimeOffset.UtcNow
            });
        }
    }

    /// <summary>Moves the step and its first pending or processing job to send as soon as the next queue processor cycle runs.</summary>
    public static void ScheduleImmediately(WorkflowStepInstance stepInstance)
    {
        // One timestamp is shared so the step and its job agree exactly.
        var now = DateTimeOffset.UtcNow;
        stepInstance.ScheduledTime = now;

        var job = stepInstance.QueueItems.FirstOrDefault(queueJob =>
            queueJob.Status is CommunicationQueueStatus.Pending or CommunicationQueueStatus.Processing);

        if (job is not null)
        {
            job.ScheduledTime = now;
        }
    }

    public static void RequeueFailedStep(
        WorkflowStepInstance stepInstance,
        WorkflowStepDefinition stepDefinition) =>
        RequeueForManualSend(stepInstance, stepDefinition, "Manual retry.");

    public static void RequeueSkippedStep(
        WorkflowStepInstance stepInstance,
        WorkflowStepDefinition stepDefinition,
        string logReason = "Manual process (skipped).") =>
        RequeueForManualSend(stepInstance, stepDefinition, logReason);

    /// <summary>Finish a skipped or overdue pending step without queueing another send.</summary>
    public static void SkipMissedStep(WorkflowStepInstance stepInstance, string reason)
    {
        // ExecutedOn records when the skip happened, and open jobs are then cancelled with the
        // given reason.
        stepInstance.Status = WorkflowStepInstanceStatus.Skipped;
        stepInstance.ExecutedOn = DateTimeOffset.UtcNow;
        CancelOpenJobs(stepInstance, reason);
    }

    /// <summary>
    /// Converts through the local zone before taking the date, so at UTC+02:00 an instant of 23:30
    /// UTC falls on the next local day.
    /// </summary>
    public static DateOnly ToLocalDate(DateTimeOffset scheduledTime) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(scheduledTime, TimeZoneInfo.Local).DateTime);

    /// <summary>End of the calendar day (midnight rollover) for a queue schedule time, expressed in UTC.</summary>
    public static DateTimeOffset EndOfLocalScheduledDayUtc(DateTimeOffset scheduledTime)
    {
        var local = TimeZoneInfo.ConvertTime(scheduledTime, TimeZoneInfo.Local);
        // Keeps the local offset, so 15:00 at +02:00 gives the following midnight at +02:00, which
        // is returned as 22:00 UTC the same day.
        var nextMidnight = new DateTimeOffset(local.Date.AddDays(1), local.Offset);
        return nextMidnight.ToUniversalTime();
    }

    /// <summary>Flip a step back to pending so the queue processor sends it on the next cycle.</summary>
    private static void RequeueForManualSend(
        WorkflowStepInstance stepInstance,
        WorkflowStepDefinition stepDefinition,
        string logReason)
    {
        var now = DateTimeOffset.UtcNow;
        // ExecutedOn is cleared because the step no longer counts as executed.
        stepInstance.Status = WorkflowStepInstanceStatus.Pending;
        stepInstance.ExecutedOn = null;
        stepInstance.ScheduledTime = now;

        // The cancelled job with the latest ScheduledTime is revived, so older cancelled rows stay
        // as history.
        var job = stepInstance.QueueItems
            .Where(queueJob => queueJob.Status == CommunicationQueueStatus.Cancelled)
            .OrderByDescending(queueJob => queueJob.ScheduledTime)
            .FirstOrDefault();

        if (job is not null)
        {
            job.Status = CommunicationQueueStatus.Pending;
            // RetryCount is reset so the manual send starts with a fresh retry budget.
            job.RetryCount = 0;
            job.ScheduledTime = now;
            job.Provider = stepDefinition.ActionType.ToString();
            // The revival is logged as Succeeded with the caller's reason.
            job.Logs.Add(new CommunicationLog
            {
                Id = Guid.NewGuid(),
                QueueId = job.Id,
                Provider = job.Provider,
                Status = CommunicationLogStatus.Succeeded,
                Response = logReason,
                CreatedOn = now
            });
            return;
        }

        // Because the step is Pending by now, this either reuses an open job or adds one, unless a
        // completed job already exists.
        EnsurePendingJob(stepInstance, stepDefinition);
    }
}
