/*
 * Carries Lic import data: a preview of rows with counts derived from them, the headers and
 * suggested mapping from inspecting a file, and a definition of each field.
 */
namespace SELSAREN.Desktop.Services.Import;

public sealed class LicImportPreview
{
    public required LicImportMode Mode { get; init; }
    public required IReadOnlyList<LicImportRow> Rows { get; init; }
    /// <summary>
    /// Each count walks all of Rows on every read; ValidCount plus ErrorCount always equals
    /// Rows.Count.
    /// </summary>
    public int ValidCount => Rows.Count(row => row.IsValid);
    public int ErrorCount => Rows.Count(row => !row.IsValid);
    public int CreateCount => Rows.Count(row => row.Action == LicImportRowAction.Create);
    public int UpdateCount => Rows.Count(row => row.Action == LicImportRowAction.Update);
}

public sealed class LicImportInspectResult
{
    public required IReadOnlyList<string> Headers { get; init; }
    /// <summary>
    /// Values are nullable, so a key may map to no suggestion.
    /// </summary>
    public required IReadOnlyDictionary<string, string?> SuggestedMapping { get; init; }
}

public sealed class LicImportFieldDefinition
{
    public required string Field { get; init; }
    public required string DisplayName { get; init; }
    public required bool IsRequired { get; init; }
}
