/*
 * Holds one preview row's display values, all init-only, so a row cannot change once built.
 */
namespace SELSAREN.Desktop.ViewModels;

/// <summary>Line in the import preview grid (view-model only).</summary>
public sealed class ImportPreviewRowItem
{
    public required int RowNumber { get; init; }

    public required string Action { get; init; }

    public string? PolicyNumber { get; init; }

    public string? CustomerName { get; init; }

    public string? MobileNumber { get; init; }

    public string? RenewingOn { get; init; }

    /// <summary>
    /// Nullable, so a row with no error can leave it unset.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
