/*
 * Entity for one log entry of a CommunicationQueueItem, with the provider name, status, optional
 * response text and creation time.
 */
using System.ComponentModel.DataAnnotations.Schema;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class CommunicationLog
{
    public Guid Id { get; set; }

    public Guid QueueId { get; set; }

    public string Provider { get; set; } = string.Empty;

    public CommunicationLogStatus Status { get; set; }

    public string? Response { get; set; }

    public DateTimeOffset CreatedOn { get; set; }

    /// <summary>
    /// The attribute ties this navigation to QueueId, making it the inverse of
    /// CommunicationQueueItem.Logs.
    /// </summary>
    [ForeignKey(nameof(QueueId))]
    public CommunicationQueueItem? QueueItem { get; set; }
}
