/*
 * Entity for folder-watch auto-send settings: the folder and extension to watch, the template and
 * provider to use, persisted headers, the last file processed, and the subfolders for processed
 * and rejected files.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class OneTimeSendWatchSettings
{
    public static readonly Guid SingletonId = Guid.Parse("aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee");

    /// <summary>
    /// Defaults to SingletonId, so a new instance carries that fixed key unless Id is set.
    /// </summary>
    public Guid Id { get; set; } = SingletonId;

    public bool AutoSendEnabled { get; set; }

    public string? WatchFolderPath { get; set; }

    public string? FileExtension { get; set; }

    public Guid? TemplateId { get; set; }

    public Guid? CatalogTemplateId { get; set; }

    public string PersistedHeadersJson { get; set; } = "[]";

    /// <summary>
    /// Stored as text here, whereas AdHocBatch keeps its provider as the CommunicationProvider
    /// enum.
    /// </summary>
    public string Provider { get; set; } = "WhatsAppDesktop";

    public string? LastSeenFileName { get; set; }

    public DateTimeOffset? LastProcessedUtc { get; set; }

    public string ProcessedSubfolderName { get; set; } = "_processed";

    public string RejectedSubfolderName { get; set; } = "_rejected";

    public OneTimeSendTemplate? Template { get; set; }
}
