/*
 * Holds paging state for a data grid as three values (page size, total row count and zero-based
 * page index) and derives from them the row offset, page count, status text and whether each
 * paging move is allowed. The source-generated properties raise change and CanExecute
 * notifications for their dependent values, so bound views and the four navigation commands
 * refresh when any of the three changes. Changing the page size returns the grid to the first
 * page.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels.Paging;

public partial class PagedGridViewModel : ObservableObject
{
    public static IReadOnlyList<int> PageSizeOptions { get; } = [50, 100, 200];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Skip))]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageStatusText))]
    [NotifyCanExecuteChangedFor(nameof(GoToFirstPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToLastPageCommand))]
    private int _pageSize = 100;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageStatusText))]
    [NotifyPropertyChangedFor(nameof(CanGoToPreviousPage))]
    [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
    [NotifyCanExecuteChangedFor(nameof(GoToFirstPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToLastPageCommand))]
    private int _totalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Skip))]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageStatusText))]
    [NotifyPropertyChangedFor(nameof(CanGoToPreviousPage))]
    [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
    [NotifyCanExecuteChangedFor(nameof(GoToFirstPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToLastPageCommand))]
    private int _pageIndex;

    /// <summary>
    /// Gives the row offset of the current page: page index 2 at size 100 skips 200 rows.
    /// </summary>
    public int Skip => PageIndex * PageSize;

    /// <summary>
    /// Rounds up so that a partial last page still counts: 250 rows at size 100 gives 3 pages.
    /// </summary>
    public int TotalPages => PageSize > 0
        ? (int)Math.Ceiling(TotalCount / (double)PageSize)
        : 0;

    public string PageStatusText
    {
        get
        {
            if (TotalCount == 0)
            {
                return "Showing 0 of 0";
            }

            // Converts to one-based row numbers and clips the end to the total, so the last of 3
            // pages with 250 rows shows 201–250.
            var start = Skip + 1;
            var end = Math.Min(Skip + PageSize, TotalCount);
            return $"Showing {start}–{end} of {TotalCount}";
        }
    }

    public bool CanGoToPreviousPage => PageIndex > 0;

    public bool CanGoToNextPage => TotalPages > 0 && PageIndex < TotalPages - 1;

    public void ResetPageIndex()
    {
        PageIndex = 0;
    }

    /// <summary>
    /// A size of zero or less is replaced with 100. That assignment re-enters this handler, which
    /// then resets the page index, so the early return avoids a second reset.
    /// </summary>
    partial void OnPageSizeChanged(int value)
    {
        if (value <= 0)
        {
            PageSize = 100;
            return;
        }

        PageIndex = 0;
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private void GoToFirstPage()
    {
        PageIndex = 0;
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private void GoToPreviousPage()
    {
        if (PageIndex > 0)
        {
            PageIndex--;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private void GoToNextPage()
    {
        if (PageIndex < TotalPages - 1)
        {
            PageIndex++;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private void GoToLastPage()
    {
        // With no rows there is no last page, so the index stays where it is.
        if (TotalPages > 0)
        {
            PageIndex = TotalPages - 1;
        }
    }
}
