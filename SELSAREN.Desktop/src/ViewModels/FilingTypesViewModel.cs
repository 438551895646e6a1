/*
 * Lists every filing type as a grid row paired with the workflow definitions whose filing type
 * code matches, and lets the user create, open, activate or deactivate filing types or jump to a
 * linked workflow. LoadAsync fetches both catalogs, then rebuilds the FilingTypes collection
 * through BuildRow. The commands act on SelectedFilingType. ToggleActiveAsync writes through the
 * catalog, then reloads and restores the selection by id. IsBusy and ErrorMessage are shared by
 * loading and toggling, and each operation clears ErrorMessage before it starts.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace SELSAREN.Desktop.ViewModels;

public partial class FilingTypesViewModel : ObservableObject
{
    private readonly IFilingTypeCatalog _filingTypeCatalog;
    private readonly IWorkflowCatalogService _workflowCatalogService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Changing the selection raises notifications for the three derived properties that read it,
    /// so the toggle label and the enabled states of bound controls refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ToggleActiveLabel),
        nameof(HasSelection),
        nameof(CanOpenWorkflow))]
    private FilingTypeRowItem? _selectedFilingType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasFilingTypes;

    public FilingTypesViewModel(
        IFilingTypeCatalog filingTypeCatalog,
        IWorkflowCatalogService workflowCatalogService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _filingTypeCatalog = filingTypeCatalog;
        _workflowCatalogService = workflowCatalogService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        FilingTypes = new ObservableCollection<FilingTypeRowItem>();
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasSelection => SelectedFilingType is not null;
    public bool CanOpenWorkflow => SelectedFilingType?.LinkedWorkflowId.HasValue == true;
    public string ToggleActiveLabel => SelectedFilingType?.IsActive == true ? "Deactivate" : "Activate";

    public ObservableCollection<FilingTypeRowItem> FilingTypes { get; }

    /// <summary>
    /// Both catalogs are awaited before the collection is cleared, so a failure in either call
    /// leaves the previous rows and HasFilingTypes unchanged. The exception manager's message is
    /// shown instead.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var rows = await _filingTypeCatalog.ListAllAsync();
            var workflows = await _workflowCatalogService.ListAsync();

            FilingTypes.Clear();
            foreach (var filingType in rows)
            {
                FilingTypes.Add(BuildRow(filingType, workflows));
            }

            HasFilingTypes = FilingTypes.Count > 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "FilingTypes");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Workflows are matched by code ignoring case. Matches are ordered with IsDefault true first,
    /// then by name. For example, matches "Zeta" (default), "alpha" and "Beta" order as Zeta,
    /// alpha, Beta, giving display "Zeta (+2)" and Zeta's id as the link.
    /// </summary>
    internal static FilingTypeRowItem BuildRow(
        FilingTypeListItem filingType,
        IReadOnlyList<WorkflowDefinitionListItem> workflows)
    {
        var matching = workflows
            .Where(item => string.Equals(
                item.FilingTypeCode,
                filingType.Code,
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.IsDefault)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no matching workflow the row has no link, so CanOpenWorkflow is false for it and
        // the column shows a dash.
        if (matching.Count == 0)
        {
            return new FilingTypeRowItem
            {
                FilingType = filingType,
                LinkedWorkflowId = null,
                WorkflowDisplay = "—"
            };
        }

        var primary = matching[0];
        var display = matching.Count == 1
            ? primary.Name
            : $"{primary.Name} (+{matching.Count - 1})";

        return new FilingTypeRowItem
        {
            FilingType = filingType,
            LinkedWorkflowId = primary.Id,
            WorkflowDisplay = display
        };
    }

    [RelayCommand]
    private void NewFilingType() =>
        _navigationService.NavigateTo<FilingTypeDetailView>();

    [RelayCommand]
    private void OpenFilingType()
    {
        if (SelectedFilingType is not null)
        {
            _navigationService.NavigateTo<FilingTypeDetailView>(SelectedFilingType.Id);
        }
    }

    [RelayCommand]
    private void OpenWorkflow()
    {
        // The pattern both rejects a missing selection and unwraps the nullable workflow id in one
        // test.
        if (SelectedFilingType?.LinkedWorkflowId is { } workflowId)
        {
            _navigationService.NavigateTo<WorkflowDetailView>(workflowId);
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (SelectedFilingType is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The id is captured because LoadAsync replaces every row object, so the selection can
            // only be restored by id afterwards.
            var selectedId = SelectedFilingType.Id;

            if (SelectedFilingType.IsActive)
            {
                var result = await _filingTypeCatalog.DeactivateAsync(selectedId);
                if (result.IsFailure)
                {
                    ErrorMessage = result.Error.Message;
                    return;
                }
            }
            else
            {
                // Activation re-reads the stored record and upserts it with only IsActive changed,
                // so every other field keeps its stored value. Deactivation, by contrast, uses a
                // dedicated call.
                var current = await _filingTypeCatalog.GetByIdAsync(selectedId);
                if (current is null)
                {
                    ErrorMessage = "Filing type was not found.";
                    return;
                }

                var result = await _filingTypeCatalog.UpsertAsync(new UpsertFilingTypeLocalRequest
                {
                    Id = current.Id,
                    Code = current.Code,
                    Name = current.Name,
                    Description = current.Description,
                    DefaultPaymentFrequency = current.DefaultPaymentFrequency,
                    DefaultMonth = current.DefaultMonth,
                    DefaultDayOfMonth = current.DefaultDayOfMonth,
                    SortOrder = current.SortOrder,
                    IsActive = true
                });
                if (result.IsFailure)
                {
                    ErrorMessage = result.Error.Message;
                    return;
                }
            }

            // LoadAsync resets IsBusy to false in its own finally block, before the selection
            // below is restored. If the id is no longer listed, the selection becomes null.
            await LoadAsync();
            SelectedFilingType = FilingTypes.FirstOrDefault(item => item.Id == selectedId);
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "FilingTypes.ToggleActive");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
