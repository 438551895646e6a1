/*
 * Drives a two-level grid of ad hoc send batches and the rows inside the selected batch. LoadAsync
 * pages the batch list with the inherited paging state, clears all detail state and picks a
 * selection, but does not load rows itself. LoadSelectedDetailAsync fetches the selected batch's
 * header and then calls LoadRowsAsync, which pages rows through the separate RowPaging instance.
 * _detailBatchId records which batch the current row page index belongs to. Copy opens the compose
 * view with a seed, and RetryFailedAsync requeues failed rows and then reloads while keeping the
 * same batch selected.
 */
using System.Collections.ObjectModel;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.ViewModels.Paging;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELSAREN.Desktop.Infrastructure;

namespace SELSAREN.Desktop.ViewModels;

public partial class AdHocSendsViewModel : PagedGridViewModel
{
    private readonly IAdHocSendService _adHocSendService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Row paging is kept apart from the inherited batch paging, so changing the row page or its
    /// total never moves the batch list page.
    /// </summary>
    public PagedGridViewModel RowPaging { get; } = new();

    /// <summary>
    /// CanCopy and CanRetryFailed read SelectedBatchHeader, which after a detail load holds the
    /// server's fresher header, so retry availability follows the detail's FailedCount rather than
    /// the list item's.
    /// </summary>
    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool CanCopy => SelectedBatchHeader is not null;
    public bool CanRetryFailed => SelectedBatchHeader is not null && SelectedBatchHeader.FailedCount > 0;

    /// <summary>
    /// Every entry except "All" must match an enum member name exactly, because Enum.Parse is
    /// called case-sensitively; an unknown string throws and is routed to the exception manager.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        ["All", "Queued", "Sending", "Completed", "CompletedWithFailures", "Cancelled"];

    public IReadOnlyList<string> RowStatusFilters { get; } =
        ["All", "Pending", "Sending", "Sent", "Failed", "Cancelled", "IntroSent", "IntroSkipped"];

    public ObservableCollection<AdHocBatchListItem> Batches { get; } = new();
    public ObservableCollection<AdHocBatchRowItem> Rows { get; } = new();

    public AdHocSendsViewModel(
        IAdHocSendService adHocSendService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _adHocSendService = adHocSendService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        // Backing fields are set directly so construction raises no change notifications and does
        // not run OnStatusFilterChanged, which would otherwise start a load.
        _searchText = string.Empty;
        _statusFilter = "All";
        _rowSearchText = string.Empty;
        _rowStatusFilter = "All";
        _detailHeader = string.Empty;
    }

    public async Task LoadAsync(Guid? selectBatchId = null)
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // "All" becomes a null status, meaning no status filter in the request.
            var status = StatusFilter == "All"
                ? (AdHocBatchStatus?)null
                : Enum.Parse<AdHocBatchStatus>(StatusFilter);

            var request = new AdHocBatchSearchRequest
            {
                Text = SearchText,
                Status = status,
                Skip = Skip,
                Take = PageSize
            };

            // The count and the page come from the same request, so TotalCount and the list
            // describe the same filter; TotalCount is set before the list is replaced.
            TotalCount = await _adHocSendService.CountAsync(request);
            IReadOnlyList<AdHocBatchListItem> results = await _adHocSendService.SearchAsync(request);

            Batches.Clear();
            foreach (var item in results)
                Batches.Add(item);

            // HasRows follows the overall count, not this page, so a page past the end with no
            // items still reports true.
            HasRows = TotalCount > 0;

            // Detail state is cleared so rows and the header of the previous batch never remain
            // beside a new list.
            Rows.Clear();
            SelectedBatch = null;
            SelectedBatchHeader = null;
            DetailHeader = string.Empty;
            RowPaging.TotalCount = 0;

            if (selectBatchId.HasValue)
            {
                Guid batchId = selectBatchId.Value;
                // If the requested id is not on the current page, SelectedBatch stays null; there
                // is no fallback to the first batch.
                SelectedBatch = Batches.FirstOrDefault(item => item.BatchId == batchId);
            }
            else if (Batches.Count > 0)
            {
                SelectedBatch = Batches[0];
            }

            SelectedBatchHeader = SelectedBatch;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "AdHocSends");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task LoadSelectedDetailAsync()
    {
        Rows.Clear();
        DetailHeader = string.Empty;
        // The header is reset to the list item first, so copy and retry still target the selected
        // batch if the detail call fails or returns null.
        SelectedBatchHeader = SelectedBatch;

        if (SelectedBatch is null)
        {
            RowPaging.TotalCount = 0;
            _detailBatchId = null;
            return;
        }

        // The row page index resets only when a different batch is selected; reloading the same
        // batch keeps its current row page.
        if (_detailBatchId != SelectedBatch.BatchId)
        {
            RowPaging.ResetPageIndex();
            _detailBatchId = SelectedBatch.BatchId;
        }

        try
        {
            var detail = await _adHocSendService.GetDetailAsync(SelectedBatch.BatchId);
            if (detail is null)
            {
                RowPaging.TotalCount = 0;
                return;
            }

            SelectedBatchHeader = detail.Header;
            // For example, this yields "Batch A · Source · (no file) · Completed · 8/10 sent" when
            // SourceFileName is null.
            DetailHeader = $"{detail.Header.Name} · {detail.Header.Source} · {detail.Header.SourceFileName ?? "(no file)"} · {detail.Header.Status} · {detail.Header.SentCount}/{detail.Header.TotalCount} sent";

            await LoadRowsAsync();
        }
        catch (Exception ex)
        {
            // Unlike LoadAsync, this path does not set IsBusy.
            ErrorMessage = _exceptionManager.Handle(ex, "AdHocSends.Detail");
        }
    }

    public async Task LoadRowsAsync()
    {
        Rows.Clear();
        if (SelectedBatch is null)
        {
            RowPaging.TotalCount = 0;
            return;
        }

        try
        {
            var rowStatus = RowStatusFilter == "All"
                ? (AdHocBatchRowStatus?)null
                : Enum.Parse<AdHocBatchRowStatus>(RowStatusFilter);

            // Rows are counted and then fetched with the same search text and status, using
            // RowPaging's skip and page size.
            RowPaging.TotalCount = await _adHocSendService.CountBatchRowsAsync(
                SelectedBatch.BatchId,
                RowSearchText,
                rowStatus);

            IReadOnlyList<AdHocBatchRowItem> rows = await _adHocSendService.SearchBatchRowsAsync(
                SelectedBatch.BatchId,
                RowSearchText,
                rowStatus,
                RowPaging.Skip,
                RowPaging.PageSize);

            foreach (var row in rows)
                Rows.Add(row);
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "AdHocSends.Rows");
        }
    }

    [ObservableProperty] private string _searchText;
    [ObservableProperty] private string _statusFilter;
    [ObservableProperty] private string _rowSearchText;
    [ObservableProperty] private string _rowStatusFilter;
    [ObservableProperty] private AdHocBatchListItem? _selectedBatch;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCopy))]
    [NotifyPropertyChangedFor(nameof(CanRetryFailed))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    private AdHocBatchListItem? _selectedBatchHeader;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasRows;
    [ObservableProperty] private string _detailHeader;

    /// <summary>
    /// This stays set across LoadAsync, so reselecting the same batch does not reset its row page.
    /// </summary>
    private Guid? _detailBatchId;

    /// <summary>
    /// The generated setter calls this only when the value actually changes. The reload is not
    /// awaited, and LoadAsync handles its own exceptions.
    /// </summary>
    partial void OnStatusFilterChanged(string value)
    {
        ResetPageIndex();
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A new search always starts from the first batch page.
        ResetPageIndex();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SearchRowsAsync()
    {
        RowPaging.ResetPageIndex();
        await LoadRowsAsync();
    }

    [RelayCommand]
    private void New()
    {
        _navigationService.NavigateTo<AdHocComposeView>();
    }

    /// <summary>
    /// CanExecute is re-evaluated whenever SelectedBatchHeader changes, through the attribute on
    /// that field.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyAsync()
    {
        // This guard covers a direct call that bypasses CanExecute.
        if (SelectedBatchHeader is null)
            return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var result = await _adHocSendService.CreateCopySeedAsync(SelectedBatchHeader.BatchId);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            _navigationService.NavigateTo<AdHocComposeView>(result.Value);
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "AdHocSends.Copy");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// This is exposed as a method rather than a command, and it returns whether the requeue
    /// succeeded.
    /// </summary>
    public async Task<bool> RetryFailedAsync()
    {
        if (SelectedBatchHeader is null)
        {
            ErrorMessage = "Select a batch first.";
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            var result = await _adHocSendService.RetryFailedAsync(SelectedBatchHeader.BatchId);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            // result.Value is shown as the number of rows that were requeued.
            StatusMessage = $"Requeued {result.Value} failed row(s).";
            // StatusMessage survives the reload because LoadAsync clears only ErrorMessage.
            // LoadAsync's own finally clears IsBusy before this method returns.
            await LoadAsync(SelectedBatchHeader.BatchId);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "AdHocSends.Retry");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
