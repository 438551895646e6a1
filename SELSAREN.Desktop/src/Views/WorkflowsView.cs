/*
 * Shows the module's workflows in a read-only grid bound to the view model's Workflows list and
 * hands open and activate/deactivate actions to view model commands. Loading starts on navigation
 * and on Refresh. After each load or toggle, the grid is rebound and the previously selected
 * workflow is selected again. Before each command runs, the view model's SelectedWorkflow is reset
 * from the grid's current row, so the command acts on the highlighted row. Button text, visibility
 * and enabled state, the error text, the busy bar and the empty hint follow view model properties
 * through bindings set up once in the constructor.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// The module's workflows (reminder profiles); a row opens its steps in the detail view, and the
/// toggle switches a workflow on or off on this machine.
/// </summary>
public class WorkflowsView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly WorkflowsViewModel _viewModel;

    private IContainer components = null!;
    private Label titleLabel = null!;
    private Label noteLabel = null!;
    private Button refreshButton = null!;
    private Button openButton = null!;
    private Button toggleActiveButton = null!;
    private DataGridView workflowsGrid = null!;
    private Label emptyLabel = null!;
    private Label errorLabel = null!;
    private ProgressBar busyProgressBar = null!;

    /// <summary>
    /// The order matters: InitializeComponent creates the controls, which are null until then, so
    /// it must run before the Open text is set and before WireViewModel. Tab order is applied last,
    /// once every control exists. The "&amp;Open" text gives the button an Alt+O mnemonic.
    /// </summary>
    public WorkflowsView(WorkflowsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        openButton.Text = "&Open";
        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    public IButtonControl DefaultAction => openButton;

    /// <summary>
    /// The navigation parameter is ignored, and the load task is discarded, so navigation returns
    /// without waiting for the rows.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        await _viewModel.LoadAsync();
        // Navigation may have disposed the view while the list loaded.
        if (IsDisposed)
            return;

        BindGrid();
    }

    /// <summary>
    /// Rebinding moves the grid's current row, so the view model's selection is taken back from
    /// the grid afterwards, keeping the same workflow selected across a toggle.
    /// </summary>
    private void BindGrid()
    {
        // The id is read before rebinding. Resetting the data source moves the current row, and
        // SelectionChanged then overwrites SelectedWorkflow with that row.
        var selectedId = _viewModel.SelectedWorkflow?.Id;
        WinFormsViewBinding.ResetGridDataSource(workflowsGrid, _viewModel.Workflows);
        // The row is matched by Id rather than by item reference. Nothing is reselected when no
        // workflow was selected before.
        if (selectedId is { } id)
            WinFormsViewBinding.TrySelectBoundRow(workflowsGrid, item => item is WorkflowDefinitionListItem row && row.Id == id);
        // The view model takes whatever row the grid ends on. With an empty list there is no
        // current row, so the selection becomes null.
        SyncSelectionFromGrid();
    }

    /// <summary>
    /// The selection is null when there is no current row or when the bound item is not a
    /// WorkflowDefinitionListItem.
    /// </summary>
    private void SyncSelectionFromGrid() =>
        _viewModel.SelectedWorkflow = workflowsGrid.CurrentRow?.DataBoundItem as WorkflowDefinitionListItem;

    private void WireViewModel()
    {
        // Automatic columns are switched off before DataSource is set, so only the eight columns
        // added below appear.
        workflowsGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(workflowsGrid);
        workflowsGrid.DataSource = _viewModel.Workflows;
        // With the Fill column mode set in InitializeComponent, widths are shared by weight. The
        // weights total 100 (30+14+8×5+16), so Name takes about 30% of the grid's width.
        workflowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.Name), HeaderText = "Name", FillWeight = 30f });
        workflowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.FilingTypeCode), HeaderText = "Filing type", FillWeight = 14f });
        workflowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.StepCount), HeaderText = "Steps", FillWeight = 8f });
        workflowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.Version), HeaderText = "Version", FillWeight = 8f });
        workflowsGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.IsDefault), HeaderText = "Default", FillWeight = 8f });
        workflowsGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.IsActive), HeaderText = "Active", FillWeight = 8f });
        workflowsGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.IsLocallyModified), HeaderText = "Local", FillWeight = 8f });
        workflowsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowDefinitionListItem.LastSyncedUtc), HeaderText = "Synced", FillWeight = 16f });

        workflowsGrid.SelectionChanged += (_, _) => SyncSelectionFromGrid();
        workflowsGrid.CellDoubleClick += (_, e) =>
        {
            // Header clicks report row -1 and open nothing.
            if (e.RowIndex < 0)
                return;
            // The selection is synced again here so the command sees the clicked row even if
            // SelectionChanged has not updated it.
            SyncSelectionFromGrid();
            _viewModel.OpenWorkflowCommand.Execute(null);
        };

        refreshButton.Click += async (_, _) => await LoadAsync();
        openButton.Click += (_, _) =>
        {
            SyncSelectionFromGrid();
            _viewModel.OpenWorkflowCommand.Execute(null);
        };
        // After the await, navigation may have disposed the view, so the grid is rebound only
        // while it is alive. Rebinding reads the rows from Workflows again, and BindGrid keeps the
        // toggled workflow selected.
        toggleActiveButton.Click += async (_, _) =>
        {
            SyncSelectionFromGrid();
            await _viewModel.ToggleActiveCommand.ExecuteAsync(null);
            if (!IsDisposed)
                BindGrid();
        };

        // The text follows ToggleActiveLabel on every change and replaces the "Deactivate"
        // placeholder from InitializeComponent.
        toggleActiveButton.DataBindings.Add(nameof(Button.Text), _viewModel, nameof(WorkflowsViewModel.ToggleActiveLabel), false, DataSourceUpdateMode.OnPropertyChanged);
        // With no selection, the toggle button is hidden and Open is disabled.
        WinFormsViewBinding.BindVisible(toggleActiveButton, _viewModel, () => _viewModel.HasSelection, nameof(WorkflowsViewModel.HasSelection));
        WinFormsViewBinding.BindEnabled(openButton, _viewModel, () => _viewModel.HasSelection, nameof(WorkflowsViewModel.HasSelection));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage,
            nameof(WorkflowsViewModel.ErrorMessage), nameof(WorkflowsViewModel.HasErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(WorkflowsViewModel.IsBusy));
        // The hint stays hidden while loading so it does not flash before the rows arrive.
        WinFormsViewBinding.BindVisible(emptyLabel, _viewModel, () => !_viewModel.HasWorkflows && !_viewModel.IsBusy,
            nameof(WorkflowsViewModel.HasWorkflows), nameof(WorkflowsViewModel.IsBusy));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The empty hint shares the grid's location. Because it is added to Controls before the grid,
    /// it sits in front of the grid in z-order. BeginInit and SuspendLayout are paired with EndInit
    /// and ResumeLayout at the end.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        titleLabel = new Label();
        noteLabel = new Label();
        refreshButton = new Button();
        openButton = new Button();
        toggleActiveButton = new Button();
        workflowsGrid = new DataGridView();
        emptyLabel = new Label();
        errorLabel = new Label();
        busyProgressBar = new ProgressBar();
        ((ISupportInitialize)workflowsGrid).BeginInit();
        SuspendLayout();

        titleLabel.Text = "Workflows";
        titleLabel.Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 20);

        noteLabel.Text = "Each workflow is the reminder schedule its work items follow; open one to edit its steps.";
        noteLabel.ForeColor = SystemColors.GrayText;
        noteLabel.AutoSize = true;
        noteLabel.Location = new Point(24, 52);

        refreshButton.Text = "Refresh";
        refreshButton.Location = new Point(24, 84);
        refreshButton.Size = new Size(90, 28);

        openButton.Text = "Open";
        openButton.Location = new Point(126, 84);
        openButton.Size = new Size(90, 28);

        toggleActiveButton.Text = "Deactivate";
        toggleActiveButton.Location = new Point(228, 84);
        toggleActiveButton.Size = new Size(110, 28);
        toggleActiveButton.Visible = false;

        workflowsGrid.Location = new Point(24, 128);
        workflowsGrid.Size = new Size(680, 380);
        workflowsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        workflowsGrid.AllowUserToAddRows = false;
        workflowsGrid.AllowUserToDeleteRows = false;
        workflowsGrid.ReadOnly = true;
        workflowsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        workflowsGrid.MultiSelect = false;
        workflowsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        workflowsGrid.RowHeadersVisible = false;

        emptyLabel.Text = "No workflows yet. Sync the catalog or finish setup to get the default workflows.";
        emptyLabel.ForeColor = SystemColors.GrayText;
        emptyLabel.AutoSize = true;
        emptyLabel.Location = new Point(24, 128);
        emptyLabel.Visible = false;

        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new Point(24, 520);
        errorLabel.MaximumSize = new Size(680, 0);
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        busyProgressBar.Location = new Point(24, 548);
        busyProgressBar.Size = new Size(680, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;
        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.AddRange(new Control[]
        {
            busyProgressBar, errorLabel, emptyLabel, workflowsGrid, toggleActiveButton,
            openButton, refreshButton, noteLabel, titleLabel
        });
        Name = "WorkflowsView";
        Size = new Size(740, 580);
        ((ISupportInitialize)workflowsGrid).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
