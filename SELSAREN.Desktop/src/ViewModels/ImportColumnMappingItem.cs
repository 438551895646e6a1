/*
 * Pairs one import field, whose details are fixed at creation, with the source header chosen for
 * it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SELSAREN.Desktop.ViewModels;

public partial class ImportColumnMappingItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates a change-notifying SelectedHeader property from this field.
    /// </summary>
    [ObservableProperty]
    private string? _selectedHeader;

    public required string Field { get; init; }

    public required string DisplayName { get; init; }

    public required bool IsRequired { get; init; }
}
