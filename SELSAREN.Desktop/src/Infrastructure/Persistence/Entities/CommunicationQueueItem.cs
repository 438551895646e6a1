/*
 * Entity for one scheduled message in the communication queue. Its two nullable keys may point to
 * a workflow step instance, an ad hoc batch row, or neither, and it collects the log entries that
 * refer to it.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class CommunicationQueueItem
{
    public Guid Id { get; set; }

    public Guid? StepInstanceId { get; set; }

    public Guid? AdHocBatchRowId { get; set; }

    public CommunicationMessageKind MessageKind { get; set; }

    public string Provider { get; set; } = string.Empty;

    public DateTimeOffset ScheduledTime { get; set; }

    /// <summary>
    /// A new item starts Pending with RetryCount at 0.
    /// </summary>
    public CommunicationQueueStatus Status { get; set; } = CommunicationQueueStatus.Pending;

    public int RetryCount { get; set; }

    public WorkflowStepInstance? StepInstance { get; set; }

    public AdHocBatchRow? AdHocBatchRow { get; set; }

    public ICollection<CommunicationLog> Logs { get; set; } = new List<CommunicationLog>();
}
