using SELSAREN.Desktop.ViewModels.Paging;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// One wiring for every list footer, so the buttons, the page-size choice and the "Showing x–y of
/// n" text follow the same paging rules; each page change reloads through the view's own load,
/// which rebinds its grid.
/// </summary>
internal static class PagingFooterHelper
{
    public static void Wire(
        PagedGridViewModel vm,
        Label status,
        Button first,
        Button prev,
        Button next,
        Button last,
        ComboBox pageSize,
        Func<Task> reload)
    {
        WinFormsViewBinding.BindMessageLabel(status, vm, () => vm.PageStatusText, () => true, nameof(PagedGridViewModel.PageStatusText));
        WinFormsViewBinding.BindEnabled(first, vm, () => vm.CanGoToPreviousPage, nameof(PagedGridViewModel.CanGoToPreviousPage));
        WinFormsViewBinding.BindEnabled(prev, vm, () => vm.CanGoToPreviousPage, nameof(PagedGridViewModel.CanGoToPreviousPage));
        WinFormsViewBinding.BindEnabled(next, vm, () => vm.CanGoToNextPage, nameof(PagedGridViewModel.CanGoToNextPage));
        WinFormsViewBinding.BindEnabled(last, vm, () => vm.CanGoToNextPage, nameof(PagedGridViewModel.CanGoToNextPage));

        first.Click += async (_, _) => await MoveAsync(vm.GoToFirstPageCommand.Execute);
        prev.Click += async (_, _) => await MoveAsync(vm.GoToPreviousPageCommand.Execute);
        next.Click += async (_, _) => await MoveAsync(vm.GoToNextPageCommand.Execute);
        last.Click += async (_, _) => await MoveAsync(vm.GoToLastPageCommand.Execute);

        pageSize.DropDownStyle = ComboBoxStyle.DropDownList;
        pageSize.DataSource = PagedGridViewModel.PageSizeOptions.ToList();
        pageSize.SelectedItem = vm.PageSize;
        // Setting PageSize returns to the first page, so the reload starts there.
        pageSize.SelectionChangeCommitted += async (_, _) =>
        {
            if (pageSize.SelectedItem is int size && size != vm.PageSize)
            {
                vm.PageSize = size;
                await reload();
            }
        };

        // A command refused by its guard leaves the index as it was, and then nothing reloads.
        async Task MoveAsync(Action<object?> command)
        {
            var before = vm.PageIndex;
            command(null);
            if (vm.PageIndex != before)
            {
                await reload();
            }
        }
    }
}
