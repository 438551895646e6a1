/*
 * Resolves UI text for a field key within a module type: a full label, a short label, a
 * placeholder, or the whole per-field vocabulary map. GetCurrentVocabularyAsync takes no module
 * argument, and GetCurrentModuleTypeAsync reports a module type without one.
 */
namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Builds UI labels from per-module field metadata.
/// </summary>
public interface IModuleUiVocabulary
{
    Task<string> GetLabelAsync(string moduleType, string fieldKey, CancellationToken cancellationToken = default);
    Task<string> GetShortLabelAsync(string moduleType, string fieldKey, CancellationToken cancellationToken = default);
    Task<string> GetPlaceholderAsync(string moduleType, string fieldKey, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, ModuleUiFieldVocabulary>> GetVocabularyAsync(
        string moduleType,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, ModuleUiFieldVocabulary>> GetCurrentVocabularyAsync(
        CancellationToken cancellationToken = default);

    Task<string> GetCurrentModuleTypeAsync(CancellationToken cancellationToken = default);
}
