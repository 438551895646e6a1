/*
 * Entity for one recipient row of an AdHocBatch, holding the contact, the variables as JSON, the
 * rendered text, the send status, and the queue items that reference it.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class AdHocBatchRow
{
    public Guid Id { get; set; }

    /// <summary>
    /// Required foreign key to AdHocBatch. The row is deleted when its batch is deleted.
    /// </summary>
    public Guid BatchId { get; set; }

    public int RowNumber { get; set; }

    public string? DisplayName { get; set; }

    public string MobileNumber { get; set; } = string.Empty;

    public string VariablesJson { get; set; } = "{}";

    public string RenderedBody { get; set; } = string.Empty;

    public string RenderedIntroBody { get; set; } = string.Empty;

    public int? SelectedMessageIndex { get; set; }

    public AdHocBatchRowStatus Status { get; set; } = AdHocBatchRowStatus.Pending;

    public string? LastError { get; set; }

    public Guid? QueueItemId { get; set; }

    public AdHocBatch? Batch { get; set; }

    /// <summary>
    /// Inverse of CommunicationQueueItem.AdHocBatchRow, filled from the items whose AdHocBatchRowId
    /// equals this Id. It is separate from the single QueueItemId value.
    /// </summary>
    public ICollection<CommunicationQueueItem> QueueItems { get; set; } = new List<CommunicationQueueItem>();
}
