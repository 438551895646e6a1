using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Results;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.Services.Reminders;

/// <summary>
/// Builds and advances the 15-day reminder schedule relative to
/// <see cref="WorkItem.DueDate"/>. Pure date math; no send I/O.
/// </summary>
public interface IReminderEngine
{
    /// <summary>
    /// Creates or refreshes the single pending <see cref="WorkflowInstance"/> for a
    /// work item so that every step with a non-Disabled <see cref="StepSchedule"/>
    /// has a matching <see cref="StepInstance"/> whose <c>ScheduledAtUtc</c> equals
    /// <c>(dueDate + CalendarOffsetDays)</c> at IST.
    /// </summary>
    Task<Result<WorkflowInstance>> RefreshPendingInstanceAsync(
        Guid workItemId,
        DateOnly dueDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels every non-terminal instance for the work item and all
    /// non-terminal step instances on them. Used on customer stop and
    /// one-time archive/cancel. Does <b>not</b> complete a cycle (no new
    /// occurrence is scheduled).
    /// </summary>
    Task<Result> CancelPendingInstancesAsync(
        Guid workItemId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels pending instance and steps with reason <c>completed</c>, then — when advancing is enabled (CA Settings) and recurrence allows — schedules the next occurrence so LIC Search shows the work item again.
    /// </summary>
    Task<Result> CompletePendingInstanceAsync(
        Guid workItemId,
        string? completionReason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-evaluates every non-terminal work item: for each one with an
    /// active <see cref="RecurrenceType"/>, ensures a pending instance
    /// exists and recomputes its steps against today's date. Safe to
    /// call repeatedly (idempotent).
    /// </summary>
    Task<Result> RefreshActiveWorkItemsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Advances a due date by the recurrence cadence. <see cref="RecurrenceType.CustomDays"/>
    /// uses <see cref="RecurrenceRule.IntervalDays"/> whenever it is set (covers legacy rows
    /// stored with type=AnnualDate). Only <see cref="RecurrenceType.Manual"/> and
    /// <see cref="RecurrenceType.CustomDays"/> without an interval throw.
    /// Exposed for unit tests.
    /// </summary>
    DateOnly AdvanceDueDate(DateOnly fromDate, RecurrenceRule rule);

    /// <summary>
    /// Returns <c>true</c> if a new occurrence may be scheduled given the rule end
    /// conditions and the completed occurrence count. Does not check instance state.
    /// </summary>
    bool CanScheduleOccurrence(
        DateOnly dueDate,
        RecurrenceRule rule,
        int nonCancelledOccurrenceCount);

    /// <summary>
    /// Sets every non-terminal <see cref="StepInstance.ScheduledAtUtc"/> under the
    /// pending <see cref="WorkflowInstance"/> to now (UTC). Used by the Work Items
    /// list kebab so the tick worker picks them up on the next minute boundary.
    /// </summary>
    Task<Result> TriggerFirstStepImmediatelyAsync(
        Guid workItemId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets a <see cref="StepExecutionStatus.Failed"/> step instance back to <see cref="StepExecutionStatus.Pending"/>
    /// and sets <c>ScheduledAtUtc</c> to now so the next worker tick picks it up. Returns a failure
    /// <see cref="Result"/> when the step is missing or not currently failed.
    /// </summary>
    Task<Result> RetryFailedStepAsync(
        Guid stepInstanceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a step instance whose provider send was skipped (no-network / transient failure).
    /// Reschedules it <see cref="StepSchedule.RetryDelayHours"/> ahead, or marks it Failed once
    /// the calendar day has changed relative to <c>OriginalScheduledAtUtc</c>.
    /// </summary>
    Task<Result> ProcessSkippedStepAsync(Guid stepInstanceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes all pending step instances whose <c>SkippedUtc</c> is set and whose
    /// <c>ScheduledAtUtc.Date == sendDay</c>. Resets them to a future time or marks Failed as appropriate.
    /// </summary>
    Task<Result<int>> ProcessSkippedStepsForDayAsync(DateOnly sendDay, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the number of distinct work items that have at least one pending step instance
    /// with a <c>SkippedUtc</c> stamp on the given calendar day (IST). Used by the tick worker
    /// to decide whether the midnight-rollover comparison needs a second call.
    /// </summary>
    Task<int> CountSkippedStepsForDayAsync(DateOnly sendDay, CancellationToken cancellationToken = default);
}
