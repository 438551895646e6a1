/*
 * Saves files received for work items to disk and records each as a WorkItemAttachment row. Each
 * method opens its own short-lived DbContext from the factory. SaveAsync treats SourceMessageId as
 * an idempotency key: when a row with that id exists, it is returned and the stream is not read.
 * ListAsync returns a work item's attachments newest first, and RemoveAsync deletes the file
 * before its row.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Documents;

public sealed class WorkItemDocumentService(IDbContextFactory<DesktopDbContext> dbContextFactory) : IWorkItemDocumentService
{
    public async Task<WorkItemAttachment> SaveAsync(
        Guid workItemId,
        string clientName,
        string root,
        string fileName,
        string contentType,
        string sourceMessageId,
        Stream content,
        Guid? workflowInstanceId = null,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // A null message id skips the lookup, so every such call writes a new file and row.
        var existing = sourceMessageId is null ? null : await dbContext.WorkItemAttachments
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.SourceMessageId == sourceMessageId, cancellationToken);
        if (existing is not null)
            return existing;

        var receivedUtc = DateTime.UtcNow;
        // The folder path uses the local time of receipt, while ReceivedUtc stores the same moment
        // in UTC.
        var path = DocumentPathBuilder.Build(root, clientName, receivedUtc.ToLocalTime(), fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws if the file already exists, and then no row is added. The inner using
        // closes the file before the row is saved.
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await content.CopyToAsync(file, cancellationToken);

        var attachment = new WorkItemAttachment
        {
            Id = Guid.NewGuid(),
            WorkItemId = workItemId,
            WorkflowInstanceId = workflowInstanceId,
            LocalPath = path,
            FileName = Path.GetFileName(path),
            ContentType = contentType,
            SourceMessageId = sourceMessageId,
            ReceivedUtc = receivedUtc,
            SourceProvider = CommunicationProvider.WhatsApp
        };
        dbContext.WorkItemAttachments.Add(attachment);
        await dbContext.SaveChangesAsync(cancellationToken);
        return attachment;
    }

    public async Task<IReadOnlyList<WorkItemAttachment>> ListAsync(Guid workItemId, CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await dbContext.WorkItemAttachments
            .AsNoTracking()
            .Where(item => item.WorkItemId == workItemId)
            .OrderByDescending(item => item.ReceivedUtc)
            .ToListAsync(cancellationToken);
    }
    public async Task RemoveAsync(Guid attachmentId, CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var attachment = await dbContext.WorkItemAttachments.FirstOrDefaultAsync(item => item.Id == attachmentId, cancellationToken);
        // An unknown id is a silent no-op.
        if (attachment is null)
            return;

        // A missing file on disk does not stop the row from being removed.
        if (!string.IsNullOrWhiteSpace(attachment.LocalPath) && File.Exists(attachment.LocalPath))
            File.Delete(attachment.LocalPath);

        dbContext.WorkItemAttachments.Remove(attachment);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
