/*
 * Shows one-time send batches in a paged master grid and the selected batch's rows in a paged
 * detail grid, with search, status filters, copy and retry actions, all driven by
 * AdHocSendsViewModel. Navigation calls OnNavigatedTo, which starts a load that can select a given
 * batch, and also starts a five-second timer. The timer reloads only while some batch is still
 * Queued or Sending. Each reload replaces both grids' data sources while grid selection events are
 * muted, then picks the selected batch and loads its detail. Handlers that touch controls after an
 * await first check IsDisposed.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Views;

public class AdHocSendsView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly AdHocSendsViewModel _viewModel;
    /// <summary>
    /// Batch id remembered across reloads, so a refresh, search or page change selects the same
    /// batch again after the grid's data source is replaced; null when no batch is selected.
    /// </summary>
    private Guid? _selectedBatchId;
    /// <summary>
    /// True only while LoadAsync rebinds the grids, so the SelectionChanged handler ignores
    /// selection changes caused by rebinding and does not start extra detail loads.
    /// </summary>
    private bool _suppressSelectionChanged;
    private IContainer? components;
    private Label titleLabel = null!;
    private TextBox searchTextBox = null!;
    private ComboBox statusFilterComboBox = null!;
    private Button searchButton = null!;
    private Button newButton = null!;
    private Button copyButton = null!;
    private Button retryFailedButton = null!;
    private DataGridView batchesGrid = null!;
    private Label batchPagingStatusLabel = null!;
    private Button batchPagingFirstButton = null!;
    private Button batchPagingPrevButton = null!;
    private Button batchPagingNextButton = null!;
    private Button batchPagingLastButton = null!;
    private ComboBox batchPageSizeComboBox = null!;
    private Label detailHeaderLabel = null!;
    private TextBox rowSearchTextBox = null!;
    private ComboBox rowStatusFilterComboBox = null!;
    private Button rowSearchButton = null!;
    private DataGridView rowsGrid = null!;
    private Label rowPagingStatusLabel = null!;
    private Button rowPagingFirstButton = null!;
    private Button rowPagingPrevButton = null!;
    private Button rowPagingNextButton = null!;
    private Button rowPagingLastButton = null!;
    private ComboBox rowPageSizeComboBox = null!;
    private Label emptyLabel = null!;
    private Label errorLabel = null!;
    private Label statusLabel = null!;
    private ProgressBar busyProgressBar = null!;
    /// <summary>
    /// Polling timer at 5,000 ms, which is five seconds; each tick goes through
    /// RefreshIfActiveAsync, and the Disposed handler in the constructor disposes it because it is
    /// not part of components.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new()
    {
        Interval = 5_000
    };

    public AdHocSendsView(AdHocSendsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
        _refreshTimer.Tick += async (_, _) => await RefreshIfActiveAsync();
        Disposed += (_, _) => _refreshTimer.Dispose();
    }

    /// <summary>
    /// Exposes the batch Search button as the view's default action.
    /// </summary>
    public IButtonControl? DefaultAction => searchButton;

    public void OnNavigatedTo(object? parameter)
    {
        // A boxed Guid becomes the batch to select; null or any other parameter type gives null,
        // so LoadAsync falls back to the remembered or first batch.
        var selectBatchId = parameter as Guid?;
        // The load is not awaited, so the timer starts before the first load finishes;
        // RefreshIfActiveAsync skips ticks while the view model is busy.
        _ = LoadAsync(selectBatchId);
        _refreshTimer.Start();
    }

    /// <summary>
    /// Reloads the current row page for the selected batch and rebinds only the rows grid; the
    /// batch grid and selection stay as they are.
    /// </summary>
    private async Task LoadRowsAsync()
    {
        await _viewModel.LoadRowsAsync();
        if (IsDisposed)
        {
            return;
        }

        WinFormsViewBinding.ResetGridDataSource(rowsGrid, _viewModel.Rows);
    }

    /// <summary>
    /// Asks the view model to load detail for SelectedBatch, which may be null, then rebinds the
    /// rows grid with whatever rows it produced.
    /// </summary>
    private async Task LoadDetailAsync()
    {
        await _viewModel.LoadSelectedDetailAsync();
        if (IsDisposed)
        {
            return;
        }

        WinFormsViewBinding.ResetGridDataSource(rowsGrid, _viewModel.Rows);
    }

    private async Task LoadAsync(Guid? selectBatchId = null)
    {
        await _viewModel.LoadAsync(selectBatchId);
        if (IsDisposed)
        {
            return;
        }

        _suppressSelectionChanged = true;
        try
        {
            WinFormsViewBinding.ResetGridDataSource(batchesGrid, _viewModel.Batches);
            WinFormsViewBinding.ResetGridDataSource(rowsGrid, _viewModel.Rows);

            // Selection precedence is the explicit id, then the remembered id, then the first
            // batch on the page; with no parameter, nothing remembered and batches [A, B], A is
            // chosen.
            var batchId = selectBatchId ?? _selectedBatchId ?? _viewModel.Batches.FirstOrDefault()?.BatchId;
            if (batchId.HasValue)
            {
                _selectedBatchId = batchId.Value;
                // If the id is not on the current page no row matches, and the fallback chain
                // below decides the selection instead.
                WinFormsViewBinding.TrySelectBoundRow(
                    batchesGrid,
                    item => item is AdHocBatchListItem batch && batch.BatchId == batchId.Value);
            }
        }
        finally
        {
            _suppressSelectionChanged = false;
        }

        // Prefers the grid's current row, then the batch matching the remembered id, then the
        // first batch; with an empty list this is null, and the next line then clears
        // _selectedBatchId.
        _viewModel.SelectedBatch =
            batchesGrid.CurrentRow?.DataBoundItem as AdHocBatchListItem
            ?? _viewModel.Batches.FirstOrDefault(batch => _selectedBatchId.HasValue && batch.BatchId == _selectedBatchId.Value)
            ?? _viewModel.Batches.FirstOrDefault();
        _selectedBatchId = _viewModel.SelectedBatch?.BatchId;

        // Runs after the suppression flag is cleared, so detail is loaded once for the final
        // selection.
        await LoadDetailAsync();
    }

    private async Task RefreshIfActiveAsync()
    {
        // Ticks are skipped while hidden, disposed or busy, so polling never overlaps a load still
        // in progress.
        if (IsDisposed || !Visible || _viewModel.IsBusy)
        {
            return;
        }

        // Polls only while work may still change: any batch on the current page, or the selected
        // batch's header, is Queued or Sending. Once every shown batch has settled, ticks return
        // here although the timer keeps running.
        if (!_viewModel.Batches.Any(batch => batch.Status is AdHocBatchStatus.Queued or AdHocBatchStatus.Sending)
            && _viewModel.SelectedBatchHeader?.Status is not (AdHocBatchStatus.Queued or AdHocBatchStatus.Sending))
        {
            return;
        }

        var selectBatchId = _viewModel.SelectedBatch?.BatchId ?? _selectedBatchId;
        await LoadAsync(selectBatchId);
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes each keystroke to the view model, but a batch search runs only
        // on the Search button.
        searchTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(AdHocSendsViewModel.SearchText), false, DataSourceUpdateMode.OnPropertyChanged);
        // The bound list is a copy of StatusFilters, so later changes to the view model's
        // collection do not reach the combo box.
        statusFilterComboBox.DataSource = _viewModel.StatusFilters.ToList();
        statusFilterComboBox.FormattingEnabled = true;
        // Format changes only the displayed text; SelectedItem and the bound StatusFilter keep the
        // raw status string.
        statusFilterComboBox.Format += (_, e) =>
        {
            if (e.ListItem is string status)
            {
                e.Value = UiDisplayNames.BatchStatus(status);
            }
        };
        statusFilterComboBox.DataBindings.Add(nameof(ComboBox.SelectedItem), _viewModel, nameof(AdHocSendsViewModel.StatusFilter), false, DataSourceUpdateMode.OnPropertyChanged);

        rowSearchTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(AdHocSendsViewModel.RowSearchText), false, DataSourceUpdateMode.OnPropertyChanged);
        rowStatusFilterComboBox.DataSource = _viewModel.RowStatusFilters.ToList();
        rowStatusFilterComboBox.FormattingEnabled = true;
        rowStatusFilterComboBox.Format += (_, e) =>
        {
            if (e.ListItem is string status)
            {
                e.Value = UiDisplayNames.RowStatus(status);
            }
        };
        rowStatusFilterComboBox.DataBindings.Add(nameof(ComboBox.SelectedItem), _viewModel, nameof(AdHocSendsViewModel.RowStatusFilter), false, DataSourceUpdateMode.OnPropertyChanged);
        // Added after DataSource is set, so the initial fill does not fire it. A filter change
        // resets row paging to the first page and reloads rows at once, unlike text search, which
        // waits for the Search button or Enter.
        rowStatusFilterComboBox.SelectedIndexChanged += async (_, _) =>
        {
            _viewModel.RowPaging.ResetPageIndex();
            await LoadRowsAsync();
        };

        detailHeaderLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(AdHocSendsViewModel.DetailHeader), false, DataSourceUpdateMode.OnPropertyChanged);
        // Visibility is re-evaluated when CanCopy or SelectedBatchHeader changes, since CanCopy
        // depends on the header.
        WinFormsViewBinding.BindVisible(copyButton, _viewModel, () => _viewModel.CanCopy,
            nameof(AdHocSendsViewModel.CanCopy),
            nameof(AdHocSendsViewModel.SelectedBatchHeader));
        WinFormsViewBinding.BindVisible(retryFailedButton, _viewModel, () => _viewModel.CanRetryFailed,
            nameof(AdHocSendsViewModel.CanRetryFailed),
            nameof(AdHocSendsViewModel.SelectedBatchHeader));

        // Columns are not generated, so only the listed properties appear; FillWeight values share
        // the width in proportion, e.g. Name gets 22 of 102.
        batchesGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(batchesGrid);
        batchesGrid.DataSource = _viewModel.Batches;
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.CreatedOn), HeaderText = "Created", FillWeight = 16 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.Name), HeaderText = "Name", FillWeight = 22 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.SourceFileName), HeaderText = "File", FillWeight = 16 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.Source), HeaderText = "Source", FillWeight = 8 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.TotalCount), HeaderText = "Total", FillWeight = 8 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.SentCount), HeaderText = "Sent", FillWeight = 8 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.FailedCount), HeaderText = "Failed", FillWeight = 8 });
        batchesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchListItem.StatusDisplay), HeaderText = "Status", FillWeight = 16 });

        rowsGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(rowsGrid);
        rowsGrid.DataSource = _viewModel.Rows;
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchRowItem.RowNumber), HeaderText = "#", FillWeight = 6 });
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchRowItem.MobileNumber), HeaderText = "Mobile", FillWeight = 16 });
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchRowItem.DisplayName), HeaderText = "Name", FillWeight = 18 });
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchRowItem.StatusDisplay), HeaderText = "Status", FillWeight = 14 });
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchRowItem.IntroOutcome), HeaderText = "Intro", FillWeight = 14 });
        rowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocBatchRowItem.LastError), HeaderText = "Error", FillWeight = 32 });

        batchesGrid.SelectionChanged += async (_, _) =>
        {
            if (_suppressSelectionChanged || IsDisposed)
            {
                return;
            }

            // Only user-driven changes reach here; a null current row clears both the selection
            // and the remembered id before detail loads.
            _viewModel.SelectedBatch = batchesGrid.CurrentRow?.DataBoundItem as AdHocBatchListItem;
            _selectedBatchId = _viewModel.SelectedBatch?.BatchId;
            await LoadDetailAsync();
        };

        searchButton.Click += async (_, _) =>
        {
            // A new search starts from the first batch page but keeps the remembered batch so it
            // is selected again if still listed.
            _viewModel.ResetPageIndex();
            await LoadAsync(_selectedBatchId);
        };
        rowSearchButton.Click += async (_, _) =>
        {
            await _viewModel.SearchRowsCommand.ExecuteAsync(null);
            if (!IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(rowsGrid, _viewModel.Rows);
            }
        };
        rowSearchTextBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // The Enter key is marked consumed, so no further KeyPress processing happens for it
            // before the row search runs.
            e.Handled = true;
            e.SuppressKeyPress = true;
            await _viewModel.SearchRowsCommand.ExecuteAsync(null);
            if (!IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(rowsGrid, _viewModel.Rows);
            }
        };
        newButton.Click += (_, _) => _viewModel.NewCommand.Execute(null);
        copyButton.Click += async (_, _) =>
        {
            if (_viewModel.CopyCommand.CanExecute(null))
            {
                await _viewModel.CopyCommand.ExecuteAsync(null);
            }
        };
        retryFailedButton.Click += async (_, _) =>
        {
            // Guards against a missing header or zero failed rows before asking for confirmation.
            if (_viewModel.SelectedBatchHeader is null || _viewModel.SelectedBatchHeader.FailedCount <= 0)
            {
                MessageBox.Show(this, "Select a batch with failed rows first.", "Retry failed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(
                    this,
                    $"Retry {_viewModel.SelectedBatchHeader.FailedCount} failed row(s) in '{_viewModel.SelectedBatchHeader.Name}'?",
                    "Retry failed",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Both grids are rebound only when the retry reports success, so after a failure the
            // old rows stay on screen.
            if (await _viewModel.RetryFailedAsync() && !IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(batchesGrid, _viewModel.Batches);
                WinFormsViewBinding.ResetGridDataSource(rowsGrid, _viewModel.Rows);
            }
        };

        // The view model itself is the batch paging source; each page change reloads through
        // LoadAsync while keeping the remembered batch.
        PagingFooterHelper.Wire(
            _viewModel,
            batchPagingStatusLabel,
            batchPagingFirstButton,
            batchPagingPrevButton,
            batchPagingNextButton,
            batchPagingLastButton,
            batchPageSizeComboBox,
            () => LoadAsync(_selectedBatchId));

        // Row paging uses RowPaging separately, so moving between row pages does not reload the
        // batch list.
        PagingFooterHelper.Wire(
            _viewModel.RowPaging,
            rowPagingStatusLabel,
            rowPagingFirstButton,
            rowPagingPrevButton,
            rowPagingNextButton,
            rowPagingLastButton,
            rowPageSizeComboBox,
            LoadRowsAsync);

        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage,
            nameof(AdHocSendsViewModel.ErrorMessage),
            nameof(AdHocSendsViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(statusLabel, _viewModel, () => _viewModel.StatusMessage, () => _viewModel.HasStatusMessage,
            nameof(AdHocSendsViewModel.StatusMessage),
            nameof(AdHocSendsViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy,
            nameof(AdHocSendsViewModel.IsBusy));
        UpdateEmptyState();

        // A null property name signals that all properties changed, so it also refreshes the
        // empty-state label.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(AdHocSendsViewModel.HasRows) or nameof(AdHocSendsViewModel.IsBusy))
            {
                UpdateEmptyState();
            }
        };
    }

    /// <summary>
    /// Disposes designer components; the refresh timer is disposed through the Disposed event
    /// instead.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        titleLabel = new Label();
        searchTextBox = new TextBox();
        statusFilterComboBox = new ComboBox();
        searchButton = new Button();
        newButton = new Button();
        copyButton = new Button();
        retryFailedButton = new Button();
        batchesGrid = new DataGridView();
        batchPagingStatusLabel = new Label();
        batchPagingFirstButton = new Button();
        batchPagingPrevButton = new Button();
        batchPagingNextButton = new Button();
        batchPagingLastButton = new Button();
        batchPageSizeComboBox = new ComboBox();
        detailHeaderLabel = new Label();
        rowSearchTextBox = new TextBox();
        rowStatusFilterComboBox = new ComboBox();
        rowSearchButton = new Button();
        rowsGrid = new DataGridView();
        rowPagingStatusLabel = new Label();
        rowPagingFirstButton = new Button();
        rowPagingPrevButton = new Button();
        rowPagingNextButton = new Button();
        rowPagingLastButton = new Button();
        rowPageSizeComboBox = new ComboBox();
        emptyLabel = new Label();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();
        ((ISupportInitialize)batchesGrid).BeginInit();
        ((ISupportInitialize)rowsGrid).BeginInit();
        SuspendLayout();

        titleLabel.Text = "One-Time Send";
        titleLabel.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 20);

        searchTextBox.PlaceholderText = "Name or file";
        searchTextBox.Location = new Point(24, 60);
        searchTextBox.Size = new Size(200, 23);

        statusFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        statusFilterComboBox.Location = new Point(232, 60);
        statusFilterComboBox.Size = new Size(160, 23);

        searchButton.Text = "Search";
        searchButton.Location = new Point(400, 58);
        searchButton.Size = new Size(70, 28);

        newButton.Text = "New";
        newButton.Location = new Point(478, 58);
        newButton.Size = new Size(70, 28);

        copyButton.Text = "Copy";
        copyButton.Location = new Point(556, 58);
        copyButton.Size = new Size(70, 28);
        copyButton.Visible = false;

        retryFailedButton.Text = "Retry failed";
        retryFailedButton.Location = new Point(634, 58);
        retryFailedButton.Size = new Size(100, 28);
        retryFailedButton.Visible = false;

        batchesGrid.Location = new Point(24, 100);
        batchesGrid.Size = new Size(880, 170);
        batchesGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        batchesGrid.AllowUserToAddRows = false;
        batchesGrid.AllowUserToDeleteRows = false;
        batchesGrid.ReadOnly = true;
        batchesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        batchesGrid.MultiSelect = false;
        batchesGrid.RowHeadersVisible = false;
        batchesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        batchPagingStatusLabel.AutoSize = true;
        batchPagingStatusLabel.Location = new Point(24, 278);

        batchPagingFirstButton.Text = "|<";
        batchPagingFirstButton.Location = new Point(200, 274);
        batchPagingFirstButton.Size = new Size(36, 28);

        batchPagingPrevButton.Text = "<";
        batchPagingPrevButton.Location = new Point(242, 274);
        batchPagingPrevButton.Size = new Size(36, 28);

        batchPagingNextButton.Text = ">";
        batchPagingNextButton.Location = new Point(284, 274);
        batchPagingNextButton.Size = new Size(36, 28);

        batchPagingLastButton.Text = ">|";
        batchPagingLastButton.Location = new Point(326, 274);
        batchPagingLastButton.Size = new Size(36, 28);

        batchPageSizeComboBox.Location = new Point(380, 276);
        batchPageSizeComboBox.Size = new Size(64, 23);

        detailHeaderLabel.AutoSize = false;
        detailHeaderLabel.Location = new Point(24, 310);
        detailHeaderLabel.Size = new Size(880, 24);
        detailHeaderLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        detailHeaderLabel.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);

        rowSearchTextBox.PlaceholderText = "Mobile, name, error";
        rowSearchTextBox.Location = new Point(24, 340);
        rowSearchTextBox.Size = new Size(180, 23);

        rowStatusFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        rowStatusFilterComboBox.Location = new Point(212, 340);
        rowStatusFilterComboBox.Size = new Size(140, 23);

        rowSearchButton.Text = "Search";
        rowSearchButton.Location = new Point(360, 338);
        rowSearchButton.Size = new Size(70, 28);

        rowsGrid.Location = new Point(24, 374);
        rowsGrid.Size = new Size(880, 180);
        rowsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        rowsGrid.AllowUserToAddRows = false;
        rowsGrid.AllowUserToDeleteRows = false;
        rowsGrid.ReadOnly = true;
        rowsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        rowsGrid.MultiSelect = false;
        rowsGrid.RowHeadersVisible = false;
        rowsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        rowPagingStatusLabel.AutoSize = true;
        rowPagingStatusLabel.Location = new Point(24, 562);
        rowPagingStatusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        rowPagingFirstButton.Text = "|<";
        rowPagingFirstButton.Location = new Point(200, 558);
        rowPagingFirstButton.Size = new Size(36, 28);
        rowPagingFirstButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        rowPagingPrevButton.Text = "<";
        rowPagingPrevButton.Location = new Point(242, 558);
        rowPagingPrevButton.Size = new Size(36, 28);
        rowPagingPrevButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        rowPagingNextButton.Text = ">";
        rowPagingNextButton.Location = new Point(284, 558);
        rowPagingNextButton.Size = new Size(36, 28);
        rowPagingNextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        rowPagingLastButton.Text = ">|";
        rowPagingLastButton.Location = new Point(326, 558);
        rowPagingLastButton.Size = new Size(36, 28);
        rowPagingLastButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        rowPageSizeComboBox.Location = new Point(380, 560);
        rowPageSizeComboBox.Size = new Size(64, 23);
        rowPageSizeComboBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        emptyLabel.Text = "No one-time sends yet. Click New to compose a send.";
        emptyLabel.AutoSize = true;
        emptyLabel.Location = new Point(24, 200);
        emptyLabel.ForeColor = Color.Gray;

        errorLabel.AutoSize = false;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(24, 592);
        errorLabel.Size = new Size(600, 40);
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        errorLabel.Visible = false;

        statusLabel.AutoSize = false;
        statusLabel.ForeColor = Color.FromArgb(0, 100, 0);
        statusLabel.Location = new Point(640, 592);
        statusLabel.Size = new Size(264, 40);
        statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        statusLabel.Visible = false;

        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Location = new Point(24, 618);
        busyProgressBar.Size = new Size(880, 8);
        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(busyProgressBar);
        Controls.Add(statusLabel);
        Controls.Add(errorLabel);
        Controls.Add(emptyLabel);
        Controls.Add(rowPageSizeComboBox);
        Controls.Add(rowPagingLastButton);
        Controls.Add(rowPagingNextButton);
        Controls.Add(rowPagingPrevButton);
        Controls.Add(rowPagingFirstButton);
        Controls.Add(rowPagingStatusLabel);
        Controls.Add(rowsGrid);
        Controls.Add(rowSearchButton);
        Controls.Add(rowStatusFilterComboBox);
        Controls.Add(rowSearchTextBox);
        Controls.Add(detailHeaderLabel);
        Controls.Add(batchPageSizeComboBox);
        Controls.Add(batchPagingLastButton);
        Controls.Add(batchPagingNextButton);
        Controls.Add(batchPagingPrevButton);
        Controls.Add(batchPagingFirstButton);
        Controls.Add(batchPagingStatusLabel);
        Controls.Add(batchesGrid);
        Controls.Add(retryFailedButton);
        Controls.Add(copyButton);
        Controls.Add(newButton);
        Controls.Add(searchButton);
        Controls.Add(statusFilterComboBox);
        Controls.Add(searchTextBox);
        Controls.Add(titleLabel);
        Name = "AdHocSendsView";
        Size = new Size(940, 640);
        ((ISupportInitialize)batchesGrid).EndInit();
        ((ISupportInitialize)rowsGrid).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// The empty message shows only when HasRows is false and no load is running, so it does not
    /// flash during loading.
    /// </summary>
    private void UpdateEmptyState()
    {
        emptyLabel.Visible = !_viewModel.HasRows && !_viewModel.IsBusy;
    }
}
