/*
 * Entity for one scheduled run of a step definition within a workflow instance, with its scheduled
 * time, a status that starts at Pending, the execution time, and the queue items that reference it
 * by StepInstanceId.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WorkflowStepInstance
{
    public Guid Id { get; set; }

    public Guid WorkflowInstanceId { get; set; }

    public Guid StepDefinitionId { get; set; }

    public DateTimeOffset ScheduledTime { get; set; }

    public WorkflowStepInstanceStatus Status { get; set; } = WorkflowStepInstanceStatus.Pending;

    public DateTimeOffset? ExecutedOn { get; set; }

    public WorkflowInstance? WorkflowInstance { get; set; }

    public WorkflowStepDefinition? StepDefinition { get; set; }

    public ICollection<CommunicationQueueItem> QueueItems { get; set; } = new List<CommunicationQueueItem>();
}
