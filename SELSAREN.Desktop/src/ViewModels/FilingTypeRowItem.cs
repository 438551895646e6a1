/*
 * Wraps one catalog list entry for a row in the filing types list and adds the workflow link shown
 * beside it.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public sealed class FilingTypeRowItem
{
    public required FilingTypeListItem FilingType { get; init; }

    public Guid? LinkedWorkflowId { get; init; }

    /// <summary>
    /// Shows a dash when no workflow text is set.
    /// </summary>
    public string WorkflowDisplay { get; init; } = "—";

    /// <summary>
    /// These properties read straight through to FilingType, so the row always shows that entry's
    /// current values.
    /// </summary>
    public Guid Id => FilingType.Id;

    public string Code => FilingType.Code;

    public string Name => FilingType.Name;

    public string DefaultPaymentFrequency => FilingType.DefaultPaymentFrequency;

    public string DeadlineDisplay => FilingType.DeadlineDisplay;

    public bool IsActive => FilingType.IsActive;

    public bool IsLocallyModified => FilingType.IsLocallyModified;
}
