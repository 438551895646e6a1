/*
 * Workflow instance states numbered 1 to 7, including paid, expired and skipped.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum WorkflowInstanceStatus
{
    Pending = 1,
    Paid = 2,
    Cancelled = 3,
    Expired = 4,
    Completed = 5,
    Failed = 6,
    Skipped = 7,
}
