/*
 * Carries ad hoc send data through file inspection, preview, queueing and batch browsing.
 * AdHocPreviewRequest names a file and the message settings to preview. AdHocPreview holds the
 * resulting rows, and AdHocQueueRequest wraps a preview with a batch name and send options. The
 * list, detail, row and search types describe stored batches and page through them, while
 * AdHocCopySeed carries the message settings of a source batch. Computed properties are rebuilt
 * from the stored lists on every read.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.AdHoc;

public sealed class AdHocInspectResult
{
    public required IReadOnlyList<string> Headers { get; init; }

    /// <summary>
    /// Builds one placeholder per non-blank header, trimmed, e.g. " Due Date " gives "{{Due
    /// Date}}"; a new list is built on each read.
    /// </summary>
    public IReadOnlyList<string> PlaceholderHints =>
        Headers.Where(header => !string.IsNullOrWhiteSpace(header))
            .Select(header => "{{" + header.Trim() + "}}")
            .ToList();
}

public sealed class AdHocPreviewRow
{
    public required int RowNumber { get; init; }

    public string MobileNumber { get; init; } = string.Empty;

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// A row counts as valid exactly when no error message is set.
    /// </summary>
    public bool IsValid => ErrorMessage is null;

    public string? DisplayName { get; init; }

    public required IReadOnlyDictionary<string, object?> Variables { get; init; }

    public string RenderedBody { get; init; } = string.Empty;

    public int? SelectedMessageIndex { get; init; }

    public string RenderedIntroBody { get; init; } = string.Empty;
}

public sealed class AdHocPreview
{
    public required string FilePath { get; init; }

    public required string SourceFileName { get; init; }

    public required IReadOnlyList<string> MainMessages { get; init; }

    /// <summary>
    /// Returns the first non-blank main message, or an empty string when there is none; later
    /// messages stay only in MainMessages.
    /// </summary>
    public string TemplateContent =>
        MainMessages.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message)) ?? string.Empty;

    public Guid? TemplateId { get; init; }

    public Guid? CatalogTemplateId { get; init; }

    public string? MetaTemplateName { get; init; }

    public string? MetaLanguage { get; init; }

    public string? MetaParameterNames { get; init; }

    public string IntroContent { get; init; } = string.Empty;

    public CommunicationProvider Provider { get; init; } = CommunicationProvider.RcsMobile;

    public required IReadOnlyList<string> Headers { get; init; }

    public string? MobileHeaderName { get; init; }

    public required IReadOnlyList<AdHocPreviewRow> Rows { get; init; }

    /// <summary>
    /// Both counts enumerate Rows on each read and split it by IsValid, so together they equal
    /// Rows.Count.
    /// </summary>
    public int ValidCount => Rows.Count(row => row.IsValid);

    public int ErrorCount => Rows.Count(row => !row.IsValid);
}

public sealed class AdHocQueueRequest
{
    public required string Name { get; init; }

    public required AdHocPreview Preview { get; init; }

    public OneTimeSendSource Source { get; init; } = OneTimeSendSource.Manual;

    public bool EnableAutoSend { get; init; }

    public string? WatchFolderPath { get; init; }

    public TimeOnly? PreferredSendTime { get; init; }
}

public sealed class AdHocBatchSearchRequest
{
    public AdHocBatchStatus? Status { get; init; }

    public string? Text { get; init; }

    /// <summary>
    /// Skip and Take page the results, and Take defaults to 100 when not set.
    /// </summary>
    public int Skip { get; init; }

    public int Take { get; init; } = 100;
}

public sealed class AdHocBatchRowSearchRequest
{
    public required Guid BatchId { get; init; }

    public string? Text { get; init; }

    public AdHocBatchRowStatus? RowStatus { get; init; }

    public int Skip { get; init; }

    /// <summary>
    /// Filters one batch's rows by text and row status, paged the same way as the batch search.
    /// </summary>
    public int Take { get; init; } = 100;
}

public sealed class AdHocBatchListItem
{
    public Guid BatchId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string SourceFileName { get; init; } = string.Empty;

    public AdHocBatchStatus Status { get; init; }

    /// <summary>
    /// Gives a readable label for each listed status; any other value falls back to the enum name.
    /// </summary>
    public string StatusDisplay =>
        Status switch
        {
            AdHocBatchStatus.Queued => "Queued",
            AdHocBatchStatus.Sending => "Sending",
            AdHocBatchStatus.Completed => "Completed",
            AdHocBatchStatus.CompletedWithFailures => "Completed with failures",
            AdHocBatchStatus.Cancelled => "Cancelled",
            _ => Status.ToString()
        };

    public OneTimeSendSource Source { get; init; }

    public int TotalCount { get; init; }

    public int SentCount { get; init; }

    public int FailedCount { get; init; }

    public DateTimeOffset CreatedOn { get; init; }

    public DateTimeOffset? QueuedOn { get; init; }

    public DateTimeOffset? CompletedOn { get; init; }
}

public sealed class AdHocBatchRowItem
{
    public Guid RowId { get; init; }

    public int RowNumber { get; init; }

    public string MobileNumber { get; init; } = string.Empty;

    public string? DisplayName { get; init; }

    public AdHocBatchRowStatus Status { get; init; }

    /// <summary>
    /// Works like the batch label, with the two intro states spelled out.
    /// </summary>
    public string StatusDisplay =>
        Status switch
        {
            AdHocBatchRowStatus.Pending => "Pending",
            AdHocBatchRowStatus.Sending => "Sending",
            AdHocBatchRowStatus.Sent => "Sent",
            AdHocBatchRowStatus.Failed => "Failed",
            AdHocBatchRowStatus.Cancelled => "Cancelled",
            AdHocBatchRowStatus.IntroSent => "Intro sent",
            AdHocBatchRowStatus.IntroSkipped => "Intro skipped",
            _ => Status.ToString()
        };

    public string? QueueStatus { get; init; }

    public string? LogStatus { get; init; }

    public string? LastError { get; init; }

    public int? SelectedMessageIndex { get; init; }

    public string? IntroOutcome { get; init; }
}

public sealed class AdHocBatchDetail
{
    /// <summary>
    /// Defaults to null!, so it has to be set in the initializer before it is read.
    /// </summary>
    public AdHocBatchListItem Header { get; init; } = null!;

    public IReadOnlyList<string> MainMessages { get; init; } = Array.Empty<string>();

    public string TemplateContent =>
        MainMessages.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message)) ?? string.Empty;

    public Guid? TemplateId { get; init; }

    public string IntroContent { get; init; } = string.Empty;

    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();

    public IReadOnlyList<AdHocBatchRowItem> Rows { get; init; } = Array.Empty<AdHocBatchRowItem>();
}

public sealed class AdHocCopySeed
{
    public Guid SourceBatchId { get; init; }

    public string Name { get; init; } = string.Empty;

    public IReadOnlyList<string> MainMessages { get; init; } = Array.Empty<string>();

    public string TemplateContent =>
        MainMessages.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message)) ?? string.Empty;

    public Guid? TemplateId { get; init; }

    public string IntroContent { get; init; } = string.Empty;

    public Guid? CatalogTemplateId { get; init; }

    public CommunicationProvider Provider { get; init; } = CommunicationProvider.RcsMobile;
}

public sealed class AdHocPreviewRequest
{
    public required string FilePath { get; init; }

    public IReadOnlyList<string> MainMessages { get; init; } = Array.Empty<string>();

    public Guid? TemplateId { get; init; }

    public string? IntroContent { get; init; }

    public Guid? CatalogTemplateId { get; init; }

    public string? MobileHeaderName { get; init; }

    public CommunicationProvider Provider { get; init; } = CommunicationProvider.RcsMobile;
}
