/*
 * Lists workflow definitions for the current module and acts on the selected one. LoadAsync takes
 * the module type from the session, or asks the vocabulary service when the session has none. It
 * then refills the shared Workflows collection. ToggleActive flips the selected workflow's active
 * flag, refreshes active work items through the reminder engine, reloads the list and reselects
 * the same workflow by Id. Every operation reports failures through ErrorMessage and sets IsBusy
 * while it runs.
 */
using System.Collections.ObjectModel;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.Workflows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class WorkflowsViewModel : ObservableObject
{
    private readonly IWorkflowCatalogService _workflows;
    private readonly IReminderEngine _reminders;
    private readonly ISessionService _session;
    private readonly IModuleUiVocabulary _vocabulary;
    private readonly INavigationService _navigation;
    private readonly IExceptionManager _exceptions;

    public WorkflowsViewModel(
        IWorkflowCatalogService workflowCatalogService,
        IReminderEngine reminderEngine,
        ISessionService sessionService,
        IModuleUiVocabulary vocabulary,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _workflows = workflowCatalogService;
        _reminders = reminderEngine;
        _session = sessionService;
        _vocabulary = vocabulary;
        _navigation = navigationService;
        _exceptions = exceptionManager;
        Workflows = new ObservableCollection<WorkflowDefinitionListItem>();
    }

    /// <summary>
    /// A selection change also raises change notices for HasSelection and ToggleActiveLabel and
    /// re-queries ToggleActiveCommand, so the button text and command state follow the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleActiveLabel), nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(ToggleActiveCommand))]
    private WorkflowDefinitionListItem? _selectedWorkflow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasWorkflows;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasSelection => SelectedWorkflow != null;

    public string ToggleActiveLabel => SelectedWorkflow?.IsActive == true ? "Deactivate" : "Activate";

    public ObservableCollection<WorkflowDefinitionListItem> Workflows { get; }

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The session's module type wins, and the vocabulary lookup runs only when that value
            // is null.
            var moduleType = _session.Current.ModuleType ?? await _vocabulary.GetCurrentModuleTypeAsync(CancellationToken.None);
            var items = await _workflows.ListAsync(moduleType, CancellationToken.None);
            // The collection is emptied and refilled in place because Workflows is get-only and
            // bound views hold this same instance.
            Workflows.Clear();
            foreach (var item in items)
                Workflows.Add(item);

            HasWorkflows = Workflows.Count > 0;
        }
        catch (Exception ex)
        {
            // If ListAsync throws, Clear has not run yet, so the previous list stays visible
            // beside the handled message.
            ErrorMessage = _exceptions.Handle(ex, "Workflows");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void OpenWorkflow()
    {
        if (SelectedWorkflow == null)
            return;

        _navigation.NavigateTo<Views.WorkflowDetailView>(SelectedWorkflow.Id);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (SelectedWorkflow == null)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var selectedId = SelectedWorkflow.Id;
            // The request sends the inverse of the current flag: true for an inactive workflow and
            // false for an active one.
            var result = await _workflows.SetActiveAsync(selectedId, !SelectedWorkflow.IsActive, CancellationToken.None);
            if (result.IsFailure)
            {
                // On failure the method returns before the reminder refresh and the reload, so the
                // list keeps showing the old state.
                ErrorMessage = result.Error!.Message;
                return;
            }

            // The refresh result is only stored here. The list reloads even when the reminder
            // refresh failed.
            var refresh = await _reminders.RefreshActiveWorkItemsAsync(CancellationToken.None);
            await LoadAsync();
            // Reloading put new item instances in the collection, so the selection is found again
            // by Id. It becomes null if the workflow is no longer listed.
            SelectedWorkflow = Workflows.FirstOrDefault(item => item.Id == selectedId);

            // LoadAsync clears ErrorMessage at its start, so the refresh failure is set only after
            // the reload to keep it visible.
            if (refresh.IsFailure)
                ErrorMessage = refresh.Error!.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptions.Handle(ex, "Workflows.ToggleActive");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
