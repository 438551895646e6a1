/*
 * Workflow step instance states numbered 1 to 5, from pending to failed.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum WorkflowStepInstanceStatus
{
    Pending = 1,
    Sent = 2,
    Skipped = 3,
    Cancelled = 4,
    Failed = 5
}
