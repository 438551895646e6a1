/*
 * Classifies terminal instance statuses and promotes a Pending instance to Completed once none of
 * its steps is still Pending.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Reminders;

/// <summary>
/// Shared helpers for occurrence completion.
/// </summary>
public static class WorkflowOccurrenceRules
{
    /// <summary>
    /// The four listed statuses return true; any other status returns false.
    /// </summary>
    public static bool StopsProcessing(WorkflowInstanceStatus status) =>
        status is WorkflowInstanceStatus.Completed
            or WorkflowInstanceStatus.Cancelled
            or WorkflowInstanceStatus.Failed
            or WorkflowInstanceStatus.Skipped;

    /// <summary>
    /// When every step has executed, marks the instance Completed. No-op if steps remain.
    /// </summary>
    public static bool TryMarkCompletedWhenAllStepsExecuted(WorkflowInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Only Pending instances can move, so calling this on a finished instance leaves its
        // status and CompletedOn untouched.
        if (instance.Status != WorkflowInstanceStatus.Pending)
        {
            return false;
        }

        // An instance with no steps never completes here, because the Pending-step check below
        // would pass on an empty list.
        if (instance.StepInstances.Count == 0)
        {
            return false;
        }

        // Any step status other than Pending counts as executed.
        if (instance.StepInstances.Any(step => step.Status == WorkflowStepInstanceStatus.Pending))
        {
            return false;
        }

        instance.Status = WorkflowInstanceStatus.Completed;
        instance.CompletedOn = DateTimeOffset.UtcNow;

        // A reason set earlier is kept; only a null, empty or whitespace reason gets the default.
        if (string.IsNullOrWhiteSpace(instance.CompletionReason))
        {
            instance.CompletionReason = "All reminder steps executed.";
        }

        return true;
    }
}
