/*
 * Lists customers in a read-only grid backed by a CustomersViewModel, with search, a status
 * filter, paging, and commands to create or open a customer. WireViewModel binds the inputs,
 * defines the grid columns and connects the buttons and paging footer to view model commands.
 * Navigation and the paging footer both load through LoadAsync, which rebinds the grid after the
 * view model loads. Grid selection is mirrored into SelectedCustomer, which the open command
 * reads.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public partial class CustomersView : UserControl, INavigationAware, IDefaultActionView, IKeyboardCommandsView
{
    private readonly CustomersViewModel _viewModel;

    public CustomersView(CustomersViewModel viewModel)
    {
        _viewModel = viewModel;

        InitializeComponent();
        newButton.Text = "&New";
        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    public IButtonControl? DefaultAction => searchButton;

    public bool TryProcessShortcut(Keys keyData)
    {
        Control? active = FindForm()?.ActiveControl;
        // The active control is passed so the helpers can decide whether the key applies. New is
        // tried first, and the search-focus shortcut runs only when New did not handle the key.
        return KeyboardCommands.TryNew(keyData, active, newButton)
            || KeyboardCommands.TryFocusSearch(keyData, active, searchTextBox);
    }

    public void OnNavigatedTo(object? parameter)
    {
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        await _viewModel.LoadAsync();
        // The view can be disposed while the load is awaited, for example after navigating away.
        // In that case the grid is left untouched.
        if (IsDisposed)
        {
            return;
        }

        WinFormsViewBinding.ResetGridDataSource(customersGrid, _viewModel.Customers);
    }

    private void WireViewModel()
    {
        searchTextBox.DataBindings.Add("Text", _viewModel, nameof(CustomersViewModel.SearchText), false, DataSourceUpdateMode.OnPropertyChanged);
        statusFilterComboBox.DataSource = _viewModel.StatusFilters.ToList();
        statusFilterComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(CustomersViewModel.StatusFilter), false, DataSourceUpdateMode.OnPropertyChanged);

        // This must be false before DataSource is assigned, or the grid would add a column for
        // every public property. With the designer's Fill mode, the FillWeights 30, 20, 25, 12 and
        // 13 sum to 100, so Name takes 30 percent of the width.
        customersGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(customersGrid);
        customersGrid.DataSource = _viewModel.Customers;
        customersGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DisplayName", HeaderText = "Name", FillWeight = 30 });
        customersGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "MobileNumber", HeaderText = "Mobile", FillWeight = 20 });
        customersGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Email", HeaderText = "Email", FillWeight = 25 });
        customersGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Status", HeaderText = "Status", FillWeight = 12 });
        customersGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "WorkItemCount", HeaderText = "Work items", FillWeight = 13 });
        customersGrid.SelectionChanged += (_, _) =>
            _viewModel.SelectedCustomer = customersGrid.CurrentRow?.DataBoundItem as Services.Customers.CustomerListItem;
        customersGrid.CellDoubleClick += (_, e) =>
        {
            // A header double-click gives RowIndex -1. Selection is then skipped, but the open
            // command still runs.
            if (e.RowIndex >= 0 && e.RowIndex < _viewModel.Customers.Count)
            {
                _viewModel.SelectedCustomer = _viewModel.Customers[e.RowIndex];
            }

            _viewModel.OpenCustomerCommand.Execute(null);
        };

        searchButton.Click += async (_, _) => await _viewModel.SearchCommand.ExecuteAsync(null);
        newButton.Click += (_, _) => _viewModel.NewCustomerCommand.Execute(null);
        openButton.Click += (_, _) =>
        {
            // When nothing is selected, this falls back to the grid's current row: current row 2
            // of five customers selects Customers[2].
            if (_viewModel.SelectedCustomer == null && customersGrid.CurrentRow is { Index: var index }
                && index >= 0 && index < _viewModel.Customers.Count)
            {
                _viewModel.SelectedCustomer = _viewModel.Customers[index];
            }

            _viewModel.OpenCustomerCommand.Execute(null);
        };

        PagingFooterHelper.Wire(
            _viewModel,
            pagingStatusLabel,
            pagingFirstButton,
            pagingPrevButton,
            pagingNextButton,
            pagingLastButton,
            pageSizeComboBox,
            LoadAsync);

        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(CustomersViewModel.ErrorMessage),
            nameof(CustomersViewModel.HasErrorMessage));

        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(CustomersViewModel.IsBusy));

        UpdateEmptyState();
        _viewModel.PropertyChanged += (_, e) =>
        {
            // A null name means any property may have changed.
            if (e.PropertyName is null or nameof(CustomersViewModel.HasCustomers) or nameof(CustomersViewModel.IsBusy))
            {
                UpdateEmptyState();
            }
        };
    }

    private void UpdateEmptyState()
    {
        // The label is hidden while busy, so the empty message does not show during a load.
        emptyLabel.Visible = !_viewModel.HasCustomers && !_viewModel.IsBusy;
    }
}
