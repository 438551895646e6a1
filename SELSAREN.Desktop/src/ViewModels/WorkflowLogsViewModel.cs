using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.ViewModels.Paging;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.ViewModels;

/// <summary>
/// Reminder history: every step run in a due-date window, with the repairs the reminder engine
/// allows on a pending occurrence (complete it, retry a failed step, re-queue skipped ones).
/// </summary>
public partial class WorkflowLogsViewModel : PagedGridViewModel
{
    private readonly IWorkflowLogService _logService;
    private readonly IReminderEngine _reminderEngine;
    private readonly IWorkItemService _workItemService;
    private readonly ISessionService _sessionService;
    private readonly IExceptionManager _exceptionManager;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _searchPlaceholder = "Customer, reference, title, workflow";

    [ObservableProperty]
    private string _statusFilter = "All";

    /// <summary>
    /// The window opens as the log service's own default: 30 days back to a year ahead.
    /// </summary>
    [ObservableProperty]
    private DateOnly _fromDueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(-30));

    [ObservableProperty]
    private DateOnly _toDueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(365));

    [ObservableProperty]
    private DateTime _sendDay = DateTime.Today;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMarkCompleted), nameof(CanRetryFailedStep), nameof(CanProcessSkippedStep))]
    private WorkflowLogFlatItem? _selectedRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasRows;

    [ObservableProperty]
    private string _completionActionLabel = ModuleWorkItemCopy.CompletionAction(null);

    public WorkflowLogsViewModel(
        IWorkflowLogService logService,
        IReminderEngine reminderEngine,
        IWorkItemService workItemService,
        ISessionService sessionService,
        IExceptionManager exceptionManager)
    {
        _logService = logService;
        _reminderEngine = reminderEngine;
        _workItemService = workItemService;
        _sessionService = sessionService;
        _exceptionManager = exceptionManager;
    }

    public ObservableCollection<WorkflowLogFlatItem> Rows { get; } = [];

    /// <summary>
    /// Step statuses by their enum names; "All" applies no filter.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        ["All", .. Enum.GetNames(typeof(WorkflowStepInstanceStatus))];

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// The engine completes, retries and re-queues only on a pending occurrence, so the actions
    /// are offered only there.
    /// </summary>
    public bool CanMarkCompleted => SelectedRow is { InstanceStatus: WorkflowInstanceStatus.Pending };

    public bool CanRetryFailedStep => CanMarkCompleted && SelectedRow!.StepStatus == WorkflowStepInstanceStatus.Failed;

    public bool CanProcessSkippedStep => CanMarkCompleted && SelectedRow!.StepStatus == WorkflowStepInstanceStatus.Skipped;

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // With no module chosen yet the history covers every module.
            var moduleType = _sessionService.Current?.ModuleType;
            CompletionActionLabel = ModuleWorkItemCopy.CompletionAction(moduleType);
            var request = new WorkflowLogSearchRequest
            {
                FromDueDate = FromDueDate,
                ToDueDate = ToDueDate,
                StepStatus = Enum.TryParse<WorkflowStepInstanceStatus>(StatusFilter, out var status) ? status : null,
                Text = SearchText,
                ModuleType = moduleType,
                Skip = Skip,
                Take = PageSize
            };

            TotalCount = await _logService.CountAsync(request);
            var page = await _logService.SearchAsync(request);
            Rows.Clear();
            foreach (var row in page)
            {
                Rows.Add(row);
            }

            SelectedRow = null;
            HasRows = TotalCount > 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkflowLogs");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Completes the selected row's occurrence the way the work item list does, with the reason of
    /// the row's own module, and moves the work item to its next due date.
    /// </summary>
    public Task MarkCompletedAsync() => RunOnSelectionAsync(
        "WorkflowLogs.MarkCompleted",
        row => _workItemService.MarkOccurrenceCompletedAsync(row.WorkItemId, ModuleWorkItemCopy.CompletionReason(row.ModuleType)),
        row => ModuleWorkItemCopy.IsCa(row.ModuleType)
            ? $"Marked {row.ReferenceNumber} documents submitted."
            : $"Marked {row.ReferenceNumber} as paid.");

    public Task RetryFailedStepAsync() => RunOnSelectionAsync(
        "WorkflowLogs.RetryFailedStep",
        row => _reminderEngine.RetryFailedStepAsync(row.StepInstanceId),
        row => $"Step '{row.StepName}' queued again.");

    public Task ProcessSkippedStepAsync() => RunOnSelectionAsync(
        "WorkflowLogs.ProcessSkippedStep",
        row => _reminderEngine.ProcessSkippedStepAsync(row.StepInstanceId),
        row => $"Step '{row.StepName}' queued again.");

    public Task<int> CountSkippedForSendDayAsync() =>
        _reminderEngine.CountSkippedStepsForDayAsync(DateOnly.FromDateTime(SendDay.Date));

    public async Task ProcessSkippedForSendDayAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            var result = await _reminderEngine.ProcessSkippedStepsForDayAsync(DateOnly.FromDateTime(SendDay.Date));
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            StatusMessage = $"Re-queued {result.Value} skipped reminder(s) for {SendDay:yyyy-MM-dd}.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkflowLogs.ProcessSkippedForSendDay");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The row is captured before the reload, which clears the selection; a failure keeps the
    /// list as it was so the row stays in view.
    /// </summary>
    private async Task RunOnSelectionAsync(string context, Func<WorkflowLogFlatItem, Task<Result>> action, Func<WorkflowLogFlatItem, string> done)
    {
        if (SelectedRow is not { } row)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            var result = await action(row);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            StatusMessage = done(row);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, context);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
