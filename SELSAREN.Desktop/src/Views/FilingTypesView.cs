/*
 * Shows the filing types held by the view model in a read-only grid and lets the user add a filing
 * type, open one or its workflow, or switch its active state. Navigating to the view starts an
 * asynchronous load. When the load finishes, the grid is rebound and the earlier selection, or
 * else the first row, is restored. Grid events, the Enter key, double-clicks and buttons copy the
 * grid's current row into the view model's SelectedFilingType before they run a command, so each
 * command acts on the row the user sees. Button visibility, error text, the busy bar and the
 * empty-state label follow the view model's property changes.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public class FilingTypesView : UserControl, INavigationAware, IDefaultActionView, IKeyboardCommandsView
{
    private readonly FilingTypesViewModel _viewModel;
    /// <summary>
    /// Set while the data source is reset and a row is reselected, so the SelectionChanged events
    /// raised in between do not write a passing row into the view model.
    /// </summary>
    private bool _suppressSelectionChanged;

    private IContainer components = null!;
    private Label titleLabel = null!;
    private Label noteLabel = null!;
    private Button refreshButton = null!;
    private Button newButton = null!;
    private Button openButton = null!;
    private Button openWorkflowButton = null!;
    private Button toggleActiveButton = null!;
    private DataGridView filingTypesGrid = null!;
    private Label emptyLabel = null!;
    private Label errorLabel = null!;
    private ProgressBar busyProgressBar = null!;

    public FilingTypesView(FilingTypesViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        // Replaces the text set in InitializeComponent; the ampersand makes Alt+N and Alt+W the
        // access keys.
        newButton.Text = "&New";
        openWorkflowButton.Text = "Open &workflow";
        WireViewModel();
        // Runs last, once every control has been created and placed.
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    public IButtonControl DefaultAction => newButton;

    public bool TryProcessShortcut(Keys keyData)
    {
        // The active control can be null when the view is not on a form; it is passed on together
        // with the New button.
        Control? focused = FindForm()?.ActiveControl;
        return KeyboardCommands.TryNew(keyData, focused, newButton);
    }

    public void OnNavigatedTo(object? parameter)
    {
        // The load is not awaited, so navigation returns at once.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        await _viewModel.LoadAsync();
        // The view can be disposed while the load is awaited, for example after navigating away.
        // Touching the grid then is skipped.
        if (IsDisposed)
            return;

        BindGridAndSelection();
    }

    private void BindGridAndSelection()
    {
        // The id is captured before rebinding. The view model's current selection wins, then the
        // first item. It stays null only when nothing is selected and the list is empty, and then
        // no row is chosen explicitly.
        var selectedId = _viewModel.SelectedFilingType?.Id ?? _viewModel.FilingTypes.FirstOrDefault()?.Id;

        _suppressSelectionChanged = true;
        try
        {
            WinFormsViewBinding.ResetGridDataSource(filingTypesGrid, _viewModel.FilingTypes);
            if (selectedId != null)
            {
                Guid id = selectedId.Value;
                WinFormsViewBinding.TrySelectBoundRow(
                    filingTypesGrid,
                    item => item is FilingTypeRowItem row && row.Id == id);
            }
        }
        finally
        {
            _suppressSelectionChanged = false;
        }

        // Runs after the flag is cleared. If the earlier id is gone, the view model takes
        // whichever row the grid ended on, or null.
        SyncSelectionFromGrid();
    }

    private void SyncSelectionFromGrid()
    {
        _viewModel.SelectedFilingType = ReadSelected();
    }

    private FilingTypeRowItem? ReadSelected()
    {
        // CurrentRow is checked first and the first selected row is the fallback. The result is
        // null when neither is bound to a FilingTypeRowItem, as in an empty grid.
        if (filingTypesGrid.CurrentRow?.DataBoundItem is FilingTypeRowItem current)
            return current;
        if (filingTypesGrid.SelectedRows.Count > 0
            && filingTypesGrid.SelectedRows[0].DataBoundItem is FilingTypeRowItem selected)
            return selected;
        return null;
    }

    private void WireViewModel()
    {
        // Turned off before the data source is set, so only the seven columns below appear. In
        // Fill mode the weights share the width: Workflow gets 20 of 88, about 23%.
        filingTypesGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(filingTypesGrid);
        filingTypesGrid.DataSource = _viewModel.FilingTypes;
        filingTypesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.Code),
            HeaderText = "Code",
            FillWeight = 10f
        });
        filingTypesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.Name),
            HeaderText = "Name",
            FillWeight = 18f
        });
        filingTypesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.DefaultPaymentFrequency),
            HeaderText = "Frequency",
            FillWeight = 12f
        });
        filingTypesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.DeadlineDisplay),
            HeaderText = "Deadline",
            FillWeight = 12f
        });
        filingTypesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.WorkflowDisplay),
            HeaderText = "Workflow",
            FillWeight = 20f
        });
        filingTypesGrid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.IsActive),
            HeaderText = "Active",
            FillWeight = 8f
        });
        filingTypesGrid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = nameof(FilingTypeRowItem.IsLocallyModified),
            HeaderText = "Local",
            FillWeight = 8f
        });

        filingTypesGrid.SelectionChanged += (_, _) =>
        {
            if (_suppressSelectionChanged)
                return;
            SyncSelectionFromGrid();
        };
        filingTypesGrid.CellDoubleClick += (_, e) =>
        {
            // Header cells report RowIndex -1, so only data rows set the selection here. The sync
            // that follows then reads the grid's current row.
            if (e.RowIndex >= 0 && e.RowIndex < _viewModel.FilingTypes.Count)
                _viewModel.SelectedFilingType = _viewModel.FilingTypes[e.RowIndex];
            SyncSelectionFromGrid();
            // Opens the workflow when one can be opened and the filing type otherwise. The Enter
            // key follows the same rule.
            if (_viewModel.CanOpenWorkflow)
                _viewModel.OpenWorkflowCommand.Execute(null);
            else
                _viewModel.OpenFilingTypeCommand.Execute(null);
        };
        refreshButton.Click += async (_, _) => await LoadAsync();
        newButton.Click += (_, _) => _viewModel.NewFilingTypeCommand.Execute(null);
        openWorkflowButton.Click += (_, _) =>
        {
            SyncSelectionFromGrid();
            _viewModel.OpenWorkflowCommand.Execute(null);
        };
        filingTypesGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            SyncSelectionFromGrid();
            // Enter with no selected row is left unhandled, so the grid's own handling runs.
            if (_viewModel.SelectedFilingType == null)
                return;
            e.Handled = true;
            // Keeps the grid from moving down a row on Enter.
            e.SuppressKeyPress = true;
            if (_viewModel.CanOpenWorkflow)
                _viewModel.OpenWorkflowCommand.Execute(null);
            else
                _viewModel.OpenFilingTypeCommand.Execute(null);
        };

        // The button text follows ToggleActiveLabel on each property change, without formatting.
        toggleActiveButton.DataBindings.Add("Text", _viewModel, nameof(FilingTypesViewModel.ToggleActiveLabel),
            false, DataSourceUpdateMode.OnPropertyChanged);
        // Visibility is recomputed when either named property changes.
        WinFormsViewBinding.BindVisible(toggleActiveButton, _viewModel,
            () => _viewModel.HasSelection,
            nameof(FilingTypesViewModel.HasSelection),
            nameof(FilingTypesViewModel.SelectedFilingType));
        WinFormsViewBinding.BindVisible(openWorkflowButton, _viewModel,
            () => _viewModel.CanOpenWorkflow,
            nameof(FilingTypesViewModel.CanOpenWorkflow),
            nameof(FilingTypesViewModel.SelectedFilingType));
        toggleActiveButton.Click += async (_, _) =>
        {
            SyncSelectionFromGrid();
            await _viewModel.ToggleActiveCommand.ExecuteAsync(null);
            // Rebinds so the grid shows the new active state while the same row stays selected.
            if (!IsDisposed)
                BindGridAndSelection();
        };

        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(FilingTypesViewModel.ErrorMessage), nameof(FilingTypesViewModel.HasErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel,
            () => _viewModel.IsBusy,
            nameof(FilingTypesViewModel.IsBusy));

        // Sets the label once before any notification arrives. A null PropertyName, meaning all
        // properties changed, also refreshes it.
        UpdateEmptyState();
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(FilingTypesViewModel.HasFilingTypes)
                or nameof(FilingTypesViewModel.IsBusy))
                UpdateEmptyState();
        };
    }

    private void UpdateEmptyState()
    {
        // Hidden during a load so it does not show before the data arrives: IsBusy true with
        // HasFilingTypes false still gives hidden.
        emptyLabel.Visible = !_viewModel.HasFilingTypes && !_viewModel.IsBusy;
    }

    protected override void Dispose(bool disposing)
    {
        // The components container is disposed only on an explicit dispose.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The Open and Open workflow buttons share the position (228, 84). Only Open workflow has its
    /// visibility bound, and the empty label sits where the grid starts.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        titleLabel = new Label();
        noteLabel = new Label();
        refreshButton = new Button();
        newButton = new Button();
        openButton = new Button();
        openWorkflowButton = new Button();
        toggleActiveButton = new Button();
        filingTypesGrid = new DataGridView();
        emptyLabel = new Label();
        errorLabel = new Label();
        busyProgressBar = new ProgressBar();
        ((ISupportInitialize)filingTypesGrid).BeginInit();
        SuspendLayout();

        titleLabel.Text = "Filing types";
        titleLabel.Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 20);

        noteLabel.Text = "Define filing frequency and deadline once; each filing inherits the schedule from its type.";
        noteLabel.ForeColor = SystemColors.GrayText;
        noteLabel.AutoSize = true;
        noteLabel.Location = new Point(24, 52);

        refreshButton.Text = "Refresh";
        refreshButton.Location = new Point(24, 84);
        refreshButton.Size = new Size(90, 28);

        newButton.Text = "New";
        newButton.Location = new Point(126, 84);
        newButton.Size = new Size(90, 28);

        openButton.Text = "Open";
        openButton.Location = new Point(228, 84);
        openButton.Size = new Size(90, 28);
        openButton.Visible = false;

        openWorkflowButton.Text = "Open workflow";
        openWorkflowButton.Location = new Point(228, 84);
        openWorkflowButton.Size = new Size(120, 28);
        openWorkflowButton.Visible = false;

        toggleActiveButton.Text = "Deactivate";
        toggleActiveButton.Location = new Point(356, 84);
        toggleActiveButton.Size = new Size(110, 28);
        toggleActiveButton.Visible = false;

        filingTypesGrid.Location = new Point(24, 128);
        filingTypesGrid.Size = new Size(680, 380);
        filingTypesGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        filingTypesGrid.AllowUserToAddRows = false;
        filingTypesGrid.AllowUserToDeleteRows = false;
        filingTypesGrid.ReadOnly = true;
        filingTypesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        filingTypesGrid.MultiSelect = false;
        filingTypesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        filingTypesGrid.RowHeadersVisible = false;

        emptyLabel.Text = "No filing types yet. Sync the catalog or add a custom filing type.";
        emptyLabel.ForeColor = SystemColors.GrayText;
        emptyLabel.AutoSize = true;
        emptyLabel.Location = new Point(24, 128);
        emptyLabel.Visible = false;

        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new Point(24, 520);
        errorLabel.MaximumSize = new Size(680, 0);

        busyProgressBar.Location = new Point(24, 548);
        busyProgressBar.Size = new Size(680, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.AddRange(new Control[]
        {
            busyProgressBar, errorLabel, emptyLabel, filingTypesGrid, toggleActiveButton,
            openWorkflowButton, openButton, newButton, refreshButton, noteLabel, titleLabel
        });
        Name = "FilingTypesView";
        Size = new Size(740, 580);
        ((ISupportInitialize)filingTypesGrid).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
