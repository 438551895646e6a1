/*
 * Local copy of the UI labels for one field of one module, with the source Id, version and sync
 * time of the source record.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class ModuleUiVocabularyCache
{
    public Guid Id { get; set; }

    public Guid SourcePlatformId { get; set; }

    /// <summary>
    /// Unlike FilingTypeCache and Template, SourceVersion here is not nullable.
    /// </summary>
    public int SourceVersion { get; set; }

    public DateTimeOffset? LastSyncedUtc { get; set; }

    public string ModuleType { get; set; } = string.Empty;

    public string FieldKey { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string? ShortLabel { get; set; }

    public string? Placeholder { get; set; }

    public string? HelpText { get; set; }
}
