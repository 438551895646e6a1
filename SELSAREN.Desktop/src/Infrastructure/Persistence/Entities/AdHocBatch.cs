/*
 * Entity for one ad hoc send batch. It holds the message content, provider and Meta settings,
 * column mapping, status, progress counters and timestamps, and it owns rows that are deleted
 * along with it.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

/// <summary>
/// One spreadsheet-driven one-time send: the template content it was built from
/// plus one <see cref="AdHocBatchRow"/> per recipient.
/// </summary>
public sealed class AdHocBatch
{
    /// <summary>
    /// The caller must set this value, because the mapping never generates it.
    /// </summary>
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? SourceFileName { get; set; }

    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Unlike TemplateId, this Id has no relationship mapped in AdHocBatchConfiguration.
    /// </summary>
    public Guid? CatalogTemplateId { get; set; }

    public CommunicationProvider Provider { get; set; } = CommunicationProvider.WhatsAppDesktop;

    public string TemplateContent { get; set; } = string.Empty;

    /// <summary>
    /// JSON text that starts as an empty array. The column is required, as is ColumnMappingJson,
    /// which starts as "{}".
    /// </summary>
    public string MessagesJson { get; set; } = "[]";

    public string IntroContent { get; set; } = string.Empty;

    public string? MetaTemplateName { get; set; }

    public string? MetaLanguage { get; set; }

    public string? MetaParameterNames { get; set; }

    public string ColumnMappingJson { get; set; } = "{}";

    public OneTimeSendSource Source { get; set; } = OneTimeSendSource.Manual;

    public AdHocBatchStatus Status { get; set; } = AdHocBatchStatus.Draft;

    /// <summary>
    /// Stored as a TimeSpan through the converter in AdHocBatchConfiguration, which passes null
    /// through unchanged.
    /// </summary>
    public TimeOnly? PreferredSendTime { get; set; }

    public int TotalCount { get; set; }

    public int SentCount { get; set; }

    public int FailedCount { get; set; }

    public DateTimeOffset CreatedOn { get; set; }

    public DateTimeOffset? QueuedOn { get; set; }

    public DateTimeOffset? CompletedOn { get; set; }

    public OneTimeSendTemplate? Template { get; set; }

    public ICollection<AdHocBatchRow> Rows { get; set; } = new List<AdHocBatchRow>();
}
