/*
 * Entity for a file received for a work item: its local path, name, content type and receive time,
 * the provider and message it came from, and an optional link to one workflow instance.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WorkItemAttachment
{
    public Guid Id { get; set; }

    public Guid WorkItemId { get; set; }

    public Guid? WorkflowInstanceId { get; set; }

    public string LocalPath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Starts as the generic binary MIME type until another type is set.
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>
    /// A DateTime rather than a DateTimeOffset like the other timestamps in these entities, so no
    /// offset is stored.
    /// </summary>
    public DateTime ReceivedUtc { get; set; }

    public CommunicationProvider SourceProvider { get; set; }

    public string SourceMessageId { get; set; } = string.Empty;

    public WorkItem? WorkItem { get; set; }

    public WorkflowInstance? WorkflowInstance { get; set; }
}
