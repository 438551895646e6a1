/*
 * Entity for folder-watch import settings: whether auto import is enabled, which folder and
 * extension to watch, persisted headers and column overrides as JSON, the last file seen, and the
 * subfolder names for processed and rejected files.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class ImportWatchSettings
{
    /// <summary>
    /// MasterId and RenewalId are fixed Guids, identical on every install, so two separate settings
    /// records can be addressed by Id.
    /// </summary>
    public static readonly Guid MasterId = Guid.Parse("11111111-2222-3333-4444-555555555501");

    public static readonly Guid RenewalId = Guid.Parse("11111111-2222-3333-4444-555555555502");

    public Guid Id { get; set; }

    public int Mode { get; set; }

    public bool AutoImportEnabled { get; set; }

    public string? WatchFolderPath { get; set; }

    public string? FileExtension { get; set; }

    public string PersistedHeadersJson { get; set; } = "[]";

    public string ColumnOverridesJson { get; set; } = "{}";

    public string? LastSeenFileName { get; set; }

    public DateTimeOffset? LastProcessedUtc { get; set; }

    public string ProcessedSubfolderName { get; set; } = "_processed";

    public string RejectedSubfolderName { get; set; } = "_rejected";
}
