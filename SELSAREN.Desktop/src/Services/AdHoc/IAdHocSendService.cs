/*
 * Declares the ad hoc bulk-send flow for spreadsheet files. A file is inspected, previewed against
 * message text or a template, and queued. Batches can then be searched, paged by row, copied,
 * retried or re-aggregated. Auto-pickup failures can also be recorded without queueing. Send and
 * validation calls, plus copy and retry, return Result wrappers. Searches, counts, detail and
 * template listing return plain values, and aggregate refresh returns nothing.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.AdHoc;

public interface IAdHocSendService
{
    /// <summary>
    /// Takes only a file path, so it can run before any message text or template has been chosen.
    /// </summary>
    Task<Result<AdHocInspectResult>> InspectAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>Validates another uploaded file against an existing template using the same channel variable rules.</summary>
    Task<Result<AdHocPreview>> PreviewAsync(
        string filePath,
        IReadOnlyList<string> mainMessages,
        Guid? templateId,
        string? introContent = null,
        CancellationToken cancellationToken = default);

    /// <summary>Validates a spreadsheet against approved WhatsApp API templates and optional manual alert.</summary>
    Task<Result<AdHocPreview>> PreviewAsync(
        AdHocPreviewRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a provider and returns a non-generic Result, which carries success or an error but no
    /// payload.
    /// </summary>
    Task<Result> EnsureProviderReadyAsync(CommunicationProvider provider, CancellationToken cancellationToken = default);
    Task<Result<Guid>> QueueSendAsync(AdHocQueueRequest request, CancellationToken cancellationToken = default);

    /// <summary>Records a failed auto-pickup run (e.g. provider offline) in History → Ad Hoc without queueing.</summary>
    Task<Result<Guid>> RecordAutoSendFailureAsync(
        string? sourceFileName,
        string reason,
        IReadOnlyList<string>? mainMessages = null,
        Guid? templateId = null,
        string? introContent = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// SearchAsync and CountAsync take the same request type, so a pager can pair one page of items
    /// with the total for identical filters.
    /// </summary>
    Task<IReadOnlyList<AdHocBatchListItem>> SearchAsync(
        AdHocBatchSearchRequest request,
        CancellationToken cancellationToken = default);

    Task<int> CountAsync(AdHocBatchSearchRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// text and rowStatus are nullable filters. CountBatchRowsAsync takes the same filters without
    /// skip and take and gives the total that these pages are cut from. For example, take 50 with
    /// skip 100 asks for rows 101 to 150, the third page.
    /// </summary>
    Task<IReadOnlyList<AdHocBatchRowItem>> SearchBatchRowsAsync(
        Guid batchId,
        string? text,
        AdHocBatchRowStatus? rowStatus,
        int skip,
        int take,
        CancellationToken cancellationToken = default);

    Task<int> CountBatchRowsAsync(
        Guid batchId,
        string? text,
        AdHocBatchRowStatus? rowStatus,
        CancellationToken cancellationToken = default);

    Task<AdHocBatchDetail> GetDetailAsync(Guid batchId, CancellationToken cancellationToken = default);

    Task<Result<AdHocCopySeed>> CreateCopySeedAsync(Guid batchId, CancellationToken cancellationToken = default);

    Task<Result<int>> RetryFailedAsync(Guid batchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// API-mode: approved catalog templates. Playwright-mode: desktop library templates.
    /// </summary>
    Task<IReadOnlyList<AdHocTemplateOption>> ListTemplatesAsync(
        CommunicationProvider provider = CommunicationProvider.WhatsAppWebPlaywright,
        CancellationToken cancellationToken = default);

    Task RefreshBatchAggregatesAsync(Guid batchId, CancellationToken cancellationToken = default);
}
