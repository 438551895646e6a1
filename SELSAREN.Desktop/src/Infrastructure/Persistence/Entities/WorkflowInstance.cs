/*
 * Entity for one run of a work item's workflow, with a due date, a status that starts at Pending,
 * an optional completion time and reason, and its step instances.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WorkflowInstance
{
    public Guid Id { get; set; }

    public Guid WorkItemId { get; set; }

    public DateOnly DueDate { get; set; }

    public WorkflowInstanceStatus Status { get; set; } = WorkflowInstanceStatus.Pending;

    public DateTimeOffset? CompletedOn { get; set; }

    public string? CompletionReason { get; set; }

    public WorkItem? WorkItem { get; set; }

    public ICollection<WorkflowStepInstance> StepInstances { get; set; } = new List<WorkflowStepInstance>();
}
