/*
 * Backs the detail screen for one workflow. ApplyParameterAsync takes a workflow Guid, stores it
 * and calls LoadAsync, which fills the header, meta line, send-time settings and Steps from the
 * catalog service. SaveAsync writes each step override and then the preferred send time, refreshes
 * active work items through the reminder engine, uploads to the platform and navigates back to the
 * workflows list. AddStepAsync and ToggleActiveAsync change the workflow through the catalog
 * service and then reload it. LoadAsync, SaveAsync, AddStepAsync and ToggleActiveAsync set IsBusy
 * while they run and report failures through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class WorkflowDetailViewModel : ObservableObject
{
    private readonly IWorkflowCatalogService _workflowCatalogService;
    private readonly IReminderEngine _reminderEngine;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Stays Guid.Empty until ApplyParameterAsync receives a Guid, and the commands pass it to the
    /// services without checking it.
    /// </summary>
    private Guid _workflowId;

    [ObservableProperty] private string _headerText;
    [ObservableProperty] private string _metaText;
    [ObservableProperty] private string _moduleType;
    /// <summary>
    /// Setting ErrorMessage also raises a change notice for HasErrorMessage, so anything bound to
    /// that flag updates with the message.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleActiveLabel))]
    private bool _isWorkflowActive;
    /// <summary>
    /// SendImmediately and PreferredSendTime both notify PreferredSendTimeHint, because the hint
    /// text is derived from SendImmediately.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreferredSendTimeHint))]
    private bool _sendImmediately;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreferredSendTimeHint))]
    private TimeOnly _preferredSendTime;

    public WorkflowDetailViewModel(
        IWorkflowCatalogService workflowCatalogService,
        IReminderEngine reminderEngine,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _workflowCatalogService = workflowCatalogService;
        _reminderEngine = reminderEngine;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;

        _headerText = "Workflow";
        _metaText = string.Empty;
        _moduleType = string.Empty;
        // These defaults (active, send immediately, 10:00) match what LoadAsync applies when a
        // workflow has no preferred send time.
        _isWorkflowActive = true;
        _sendImmediately = true;
        _preferredSendTime = new TimeOnly(10, 0);
        Steps = new ObservableCollection<WorkflowStepOverrideItem>();
    }

    public Guid WorkflowId => _workflowId;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string ToggleActiveLabel => IsWorkflowActive ? "Deactivate" : "Activate";

    public string PreferredSendTimeHint => SendImmediately
        ? "Steps send at the start of each offset day (legacy)."
        : "Applied to every step on its offset date (machine local time).";

    public ObservableCollection<WorkflowStepOverrideItem> Steps { get; }

    public async Task ApplyParameterAsync(object? parameter)
    {
        ErrorMessage = null;
        // Steps are cleared before the parameter is checked, so a missing or invalid parameter
        // leaves no steps from a previously shown workflow.
        Steps.Clear();

        if (parameter is not Guid id)
        {
            ErrorMessage = "Workflow was not specified.";
            return;
        }

        _workflowId = id;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var detail = await _workflowCatalogService.GetByIdAsync(_workflowId);
            if (detail is null)
            {
                // HeaderText and MetaText keep their earlier values here, and the finally block
                // still clears IsBusy after the return.
                ErrorMessage = "Workflow was not found.";
                return;
            }

            HeaderText = detail.Name;
            ModuleType = detail.ModuleType;
            IsWorkflowActive = detail.IsActive;

            // A null stored time means send immediately. The picker is reset to 10:00 so that
            // turning SendImmediately off starts from the default.
            if (detail.PreferredSendTime is null)
            {
                SendImmediately = true;
                PreferredSendTime = new TimeOnly(10, 0);
            }
            else
            {
                SendImmediately = false;
                PreferredSendTime = detail.PreferredSendTime.Value;
            }

            var localTag = detail.IsLocallyModified ? " · Local overrides" : string.Empty;
            // The "u" format writes the sync time in the universal sortable pattern.
            var syncTag = detail.LastSyncedUtc is null ? string.Empty : $" · Synced {detail.LastSyncedUtc:u}";
            var filingLabel = string.IsNullOrWhiteSpace(detail.FilingTypeCode)
                ? string.Empty
                : $" · {detail.FilingTypeCode}";
            // For example, module "M", filing code "F", version 3, default and inactive give "M ·
            // F · v3 · Default · Inactive"; an empty filing code drops the " · F" part.
            MetaText = $"{detail.ModuleType}{filingLabel} · v{detail.Version}"
                     + (detail.IsDefault ? " · Default" : string.Empty)
                     + (detail.IsActive ? " · Active" : " · Inactive")
                     + localTag
                     + syncTag;

            // Cleared again because SaveAsync, AddStepAsync and ToggleActiveAsync call LoadAsync
            // without clearing Steps themselves.
            Steps.Clear();
            foreach (var step in detail.Steps)
            {
                Steps.Add(step);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkflowDetail");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // When several steps share one template, its content is written only once.
            var writtenTemplateIds = new HashSet<Guid>();
            // Steps are saved one at a time and the loop stops at the first failure, so earlier
            // steps stay saved while later steps and the send time are not written.
            foreach (var step in Steps)
            {
                string? templateContent = null;
                // HashSet.Add returns false for a repeat. If steps A and B share template T, A
                // sends T's content and B sends null. A step without a template always sends null.
                if (step.TemplateId is { } templateId && writtenTemplateIds.Add(templateId))
                {
                    templateContent = step.TemplateContent;
                }

                var stepResult = await _workflowCatalogService.UpdateStepOverrideAsync(
                    step.Id,
                    step.Name,
                    step.OffsetDays,
                    step.IsActive,
                    templateContent);

                if (stepResult.IsFailure)
                {
                    ErrorMessage = stepResult.Error.Message;
                    return;
                }
            }

            // Null is stored when sending immediately, which is the same null that LoadAsync reads
            // back as SendImmediately.
            var sendTime = SendImmediately ? (TimeOnly?)null : PreferredSendTime;
            var sendTimeResult = await _workflowCatalogService.SetPreferredSendTimeAsync(_workflowId, sendTime);
            if (sendTimeResult.IsFailure)
            {
                ErrorMessage = sendTimeResult.Error.Message;
                return;
            }

            // Re-derive Work Items so their schedules pick up the new send time.
            var refreshResult = await _reminderEngine.RefreshActiveWorkItemsAsync();
            // A refresh failure is recorded but does not stop the upload. A later upload failure
            // overwrites this message.
            if (refreshResult.IsFailure)
            {
                ErrorMessage = $"Saved preferred time, but refreshing reminders failed: {refreshResult.Error.Message}";
            }

            var uploadResult = await _workflowCatalogService.UploadToPlatformAsync(_workflowId);
            if (uploadResult.IsFailure)
            {
                ErrorMessage = $"Saved locally, but Platform upload failed: {uploadResult.Error.Message}";
                // Reload anyway so the grid still reflects the local save.
                await LoadAsync();
                return;
            }

            // Reached only when the step writes, the send time and the upload all succeeded.
            _navigationService.NavigateTo<WorkflowsView>();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkflowDetail.Save");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Appends a new step (and its template) to this workflow.
    /// Returns false if the step could not be added.
    /// </summary>
    public async Task<bool> AddStepAsync(
        string name,
        int offsetDays,
        bool isActive,
        CommunicationProvider actionType,
        string templateContent)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The bool result lets the caller tell success from failure. On success, the reload
            // brings the new step into Steps.
            var result = await _workflowCatalogService.AddStepAsync(
                _workflowId,
                name,
                offsetDays,
                isActive,
                actionType,
                templateContent);

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            // LoadAsync catches its own errors into ErrorMessage and clears IsBusy itself, before
            // this method's finally clears it again.
            await LoadAsync();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkflowDetail.AddStep");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Asks for the opposite of the shown state. IsWorkflowActive and the button label
            // change only once LoadAsync reads the new state back.
            var result = await _workflowCatalogService.SetActiveAsync(_workflowId, !IsWorkflowActive);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            // Refresh Work Items so reminders for this workflow disappear (or
            // reappear) right away.
            var refresh = await _reminderEngine.RefreshActiveWorkItemsAsync();
            // The reload runs before the refresh result is checked, so the screen shows the new
            // active state even when the refresh failed.
            await LoadAsync();
            if (refresh.IsFailure)
            {
                ErrorMessage = refresh.Error.Message;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkflowDetail.ToggleActive");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaves without saving. Edits made to Steps are not written back.
        _navigationService.NavigateTo<WorkflowsView>();
    }
}
