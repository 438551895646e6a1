namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// The wording a module uses for one field (label, short label, placeholder, help).
/// </summary>
public record ModuleUiVocabularyEntryDto
{
    public string Id { get; init; } = string.Empty;
    public string ModuleType { get; init; } = string.Empty;
    public string FieldKey { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string? ShortLabel { get; init; }
    public string? Placeholder { get; init; }
    public string? HelpText { get; init; }
    public int Version { get; init; }
}
