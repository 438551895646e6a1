using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Export;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels.Paging;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.ViewModels;

/// <summary>
/// Drives the work-item list — search, status filter, paging, export,
/// and an in-process navigation handoff to the detail view. Extends
/// <see cref="PagedGridViewModel"/> for the pager.
/// </summary>
public partial class WorkItemsViewModel : PagedGridViewModel
{
    private readonly IWorkItemService _workItemService;
    private readonly IGenericExportService _exportService;
    private readonly IModuleUiVocabulary _vocabulary;
    private readonly ISessionService _sessionService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;
    private string _moduleType;

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private string _statusFilter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(CanMarkCompleted))]
    private LicWorkItemListItem? _selectedWorkItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasWorkItems;

    /// <summary>
    /// Module-aware page title, sourced from the module vocabulary when the list loads.
    /// </summary>
    [ObservableProperty]
    private string _pageTitle;

    /// <summary>"New work item" / "New case" — module-aware button label.</summary>
    [ObservableProperty]
    private string _newWorkItemLabel;

    /// <summary>Search box placeholder — module-aware because reference label differs ("Search cases…").</summary>
    [ObservableProperty]
    private string _searchPlaceholder;

    /// <summary>Label of the complete-action button.</summary>
    [ObservableProperty]
    private string _completeActionLabel;

    public WorkItemsViewModel(
        IWorkItemService workItemService,
        IGenericExportService exportService,
        IModuleUiVocabulary vocabulary,
        ISessionService sessionService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _workItemService = workItemService;
        _exportService = exportService;
        _vocabulary = vocabulary;
        _sessionService = sessionService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        // Placeholder labels until the first LoadAsync applies the module vocabulary.
        _moduleType = "LIC";
        _searchText = string.Empty;
        _statusFilter = "All";
        _pageTitle = "Work items";
        _newWorkItemLabel = "New work item";
        _searchPlaceholder = "Search…";
        _completeActionLabel = "Mark paid";
        WorkItems = new ObservableCollection<LicWorkItemListItem>();
        ColumnHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        StatusFilters = ["All", "Active", "Paused", "Completed", "Cancelled"];
    }

    /// <summary>
    /// Exposed to the view so the "Mark paid" / "Mark received" button picks the
    /// right module phrasing for the current module.
    /// </summary>
    public string CompletionActionLabel => ModuleWorkItemCopy.CompletionAction(_moduleType);

    /// <summary>True when the current module is CA.</summary>
    public bool IsCaModule => ModuleWorkItemCopy.IsCa(_moduleType);

    /// <summary>True when a row is selected.</summary>
    public bool HasSelection => SelectedWorkItem is not null;

    /// <summary>Only an Active work item can be marked completed.</summary>
    public bool CanMarkCompleted =>
        SelectedWorkItem is { Status: WorkItemStatus.Active };

    /// <summary>Drives the inline validation banner.</summary>
    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>Drives the status banner (export summary, "marked paid" confirmation).</summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>Bound to the grid's ItemsSource.</summary>
    public ObservableCollection<LicWorkItemListItem> WorkItems { get; }

    /// <summary>Column headers keyed by binding path.</summary>
    public Dictionary<string, string> ColumnHeaders { get; }

    /// <summary>Status filter values.</summary>
    public IReadOnlyList<string> StatusFilters { get; }

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Apply module vocabulary first so PageTitle / NewWorkItemLabel / column headers
            // are right before the first paint of the status bar.
            await ApplyVocabularyAsync();

            // Map the UI status-filter string to the enum; "All" is the no-op null.
            WorkItemStatus? status;
            switch (StatusFilter)
            {
                case "Active":    status = WorkItemStatus.Active;    break;
                case "Paused":    status = WorkItemStatus.Paused;    break;
                case "Completed": status = WorkItemStatus.Completed; break;
                case "Cancelled": status = WorkItemStatus.Cancelled; break;
                default:          status = null;                     break;
            }

            // TotalCount is fetched before the page so the pager's Skip and page count reflect the
            // same filter; both calls use the module type resolved by ApplyVocabularyAsync just
            // above, so the vocabulary step must stay first.
            TotalCount = await _workItemService.CountAsync(SearchText, status, moduleType: _moduleType);
            var page = await _workItemService.SearchAsync(SearchText, status, Skip, PageSize, moduleType: _moduleType);

            WorkItems.Clear();
            foreach (var item in page)
            {
                WorkItems.Add(item);
            }

            // Based on the total, not the page size: a page index past the last page can yield an
            // empty page while HasWorkItems stays true.
            HasWorkItems = TotalCount > 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkItems");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A new search starts from the first page for the same reason the filter change does.
        ResetPageIndex();
        await LoadAsync();
    }

    /// <summary>
    /// Changing the filter returns to the first page; without the reset, Skip could point past the
    /// end of the smaller filtered set.
    /// </summary>
    partial void OnStatusFilterChanged(string value)
    {
        ResetPageIndex();
        // Fire-and-forget because partial change hooks cannot be awaited; exceptions are caught
        // inside LoadAsync, so the discarded task does not fault silently. Rapid filter changes
        // can start overlapping loads whose results land in either order.
        _ = LoadAsync();
    }

    [RelayCommand]
    private void NewWorkItem()
    {
        _navigationService.NavigateTo<WorkItemDetailView>(null);
    }

    [RelayCommand]
    private void OpenWorkItem()
    {
        if (SelectedWorkItem is null)
        {
            return;
        }
        _navigationService.NavigateTo<WorkItemDetailView>(SelectedWorkItem.Id);
    }

    /// <summary>
    /// Records a completion against the currently-selected work item. For LIC this
    /// marks <b>Paid</b>; for CA it marks <b>Documents submitted</b>. Failures are shown
    /// in the inline error banner and the list is reloaded on success.
    /// </summary>
    public async Task<bool> MarkPaidAsync()
    {
        // Guarded here as well as by CanMarkCompleted because this method is public and can be
        // called without going through the button.
        if (SelectedWorkItem is null)
        {
            ErrorMessage = "Select a work item first.";
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // The completion kind follows IsCaModule, which reflects the module resolved on the
            // last load; before any load it is the constructor default "LIC", so "Paid" is sent.
            var result = await _workItemService.MarkOccurrenceCompletedAsync(
                SelectedWorkItem.Id,
                IsCaModule ? "DocumentsSubmitted" : "Paid",
                advanceToNextDueDate: true);

            // Service failures are returned as results rather than thrown; only unexpected
            // exceptions reach the catch below.
            if (result.IsFailure)
            {
                ErrorMessage = result.Error!.Message;
                return false;
            }

            // Built before LoadAsync runs, because the reload clears WorkItems and the selected
            // row may no longer be the same object afterwards.
            StatusMessage = IsCaModule
                ? $"Marked {SelectedWorkItem.ReferenceNumber} documents submitted."
                : $"Marked {SelectedWorkItem.ReferenceNumber} as paid.";
            // The reload runs inside the same try, so a failed reload replaces this confirmation
            // path with the error banner and returns false even though the completion succeeded.
            await LoadAsync();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkItems.MarkPaid");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> ExportAsync(string filePath)
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // Same mapping as in LoadAsync; the two switches must stay in step with StatusFilters,
            // since any unrecognised value silently means no status filter.
            WorkItemStatus? status;
            switch (StatusFilter)
            {
                case "Active":    status = WorkItemStatus.Active;    break;
                case "Paused":    status = WorkItemStatus.Paused;    break;
                case "Completed": status = WorkItemStatus.Completed; break;
                case "Cancelled": status = WorkItemStatus.Cancelled; break;
                default:          status = null;                     break;
            }

            // The export carries only the search text and status, so it covers every matching row
            // rather than the current page, and the request has no module type.
            var request = new GenericExportRequest
            {
                Query = SearchText,
                Status = status,
            };

            var result = await _exportService.ExportAsync(filePath, request);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error!.Message;
                return false;
            }

            // PageTitle is the vocabulary's plural label, e.g. "Work items" gives "Exported 12
            // work items."; before the first load it is still the constructor default.
            StatusMessage = $"Exported {result.Value!.RowCount} {PageTitle.ToLowerInvariant()}.";
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkItems.Export");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyVocabularyAsync()
    {
        // Session module wins; fall back to the persisted module type, then LIC.
        var module = _sessionService.Current.ModuleType
            ?? await _vocabulary.GetCurrentModuleTypeAsync()
            ?? "LIC";
        _moduleType = module;
        // These two properties are computed from _moduleType, which has no change notification of
        // its own, so bindings must be told explicitly.
        OnPropertyChanged(nameof(CompletionActionLabel));
        OnPropertyChanged(nameof(IsCaModule));

        var labels = await _vocabulary.GetCurrentVocabularyAsync();

        PageTitle = LabelOf("WorkItemPlural", "Work items", labels);
        NewWorkItemLabel = ModuleWorkItemCopy.NewActionLabel(_moduleType);
        // A placeholder configured on the ReferenceNumber field wins outright; otherwise one is
        // composed, e.g. "Search Reference, title, customer" when neither label is configured.
        // Only the title part is lower-cased.
        SearchPlaceholder = labels.TryGetValue("ReferenceNumber", out var r) && !string.IsNullOrWhiteSpace(r.Placeholder)
            ? r.Placeholder!
            : $"Search {LabelOf("ReferenceNumber", "reference", labels)}, {LabelOf("Title", "title", labels).ToLowerInvariant()}, customer";

        // The dictionary is case-insensitive, so keys must match grid binding paths only up to
        // case.
        ColumnHeaders["ReferenceNumber"] = LabelOf("ReferenceNumber", "Reference", labels);
        ColumnHeaders["CustomerName"]    = LabelOf("CustomerName", "Customer", labels);
        ColumnHeaders["Title"]           = LabelOf("Title", "Title", labels);
        ColumnHeaders["StartDate"]       = LabelOf("StartDate", "Next due", labels);
        ColumnHeaders["Amount"]          = LabelOf("Amount", "Amount", labels);
        ColumnHeaders["PaymentFrequency"] = LabelOf("PaymentFrequency", "Frequency", labels);
        ColumnHeaders["PolicyStatus"]    = LabelOf("PolicyStatus", "Policy status", labels);
        ColumnHeaders["Status"]          = LabelOf("Status", "Status", labels);
        // Mutating entries of the same dictionary raises nothing, so a change notification for the
        // whole property is raised to make bound headers re-read it.
        OnPropertyChanged(nameof(ColumnHeaders));
    }

    private static string LabelOf(
        string key,
        string fallback,
        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels) =>
        labels.TryGetValue(key, out var meta) ? meta.DisplayLabel : fallback;
}
