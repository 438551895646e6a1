/*
 * Stores, lists and removes attachments for a work item. Saving takes a client name, a root, file
 * metadata and a content stream. The saved attachment can optionally be linked to a source message
 * and a workflow instance.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Services.Documents;

public interface IWorkItemDocumentService
{
    Task<WorkItemAttachment> SaveAsync(
        Guid workItemId,
        string clientName,
        string root,
        string fileName,
        string? contentType,
        string? sourceMessageId,
        Stream content,
        Guid? workflowInstanceId = null,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkItemAttachment>> ListAsync(Guid workItemId, CancellationToken cancellationToken = default);
    Task RemoveAsync(Guid attachmentId, CancellationToken cancellationToken = default);
}
