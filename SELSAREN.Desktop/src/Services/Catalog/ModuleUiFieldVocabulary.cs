namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Display labels and help copy for module-portable UI controls.
/// </summary>
public sealed class ModuleUiFieldVocabulary
{
    public required string FieldKey { get; init; }

    public required string Label { get; init; }

    public string ShortLabel { get; init; }

    public string Placeholder { get; init; }

    public string HelpText { get; init; }

    /// <summary>
    /// ShortLabel wins when it has text; blank or null falls back to the required Label.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(ShortLabel) ? Label : ShortLabel;
}
