namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// The auto-import watch of one mode as the screens and the folder watcher read it: where to look,
/// which headers a file must carry, and how columns map.
/// </summary>
public sealed class ImportWatchSettingsDto
{
    public LicImportMode Mode { get; init; }
    public bool AutoImportEnabled { get; init; }
    public string? WatchFolderPath { get; init; }
    public string? FileExtension { get; init; }
    public IReadOnlyList<string> PersistedHeaders { get; init; } = [];
    public IReadOnlyDictionary<string, string> ColumnOverrides { get; init; } = new Dictionary<string, string>();
    public string? LastSeenFileName { get; init; }
    public DateTimeOffset? LastProcessedUtc { get; init; }
    public string ProcessedSubfolderName { get; init; } = "_processed";
    public string RejectedSubfolderName { get; init; } = "_rejected";
}
