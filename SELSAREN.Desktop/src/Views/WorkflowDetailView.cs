/*
 * Loads one workflow's details and steps through the view model and shows them in a grid bound to
 * its Steps list. It also offers inputs for adding a step and buttons for save, cancel, toggling
 * active and testing. Work that may replace the steps runs asynchronously: the parameter load, the
 * active toggle and adding a step. Each one rebinds the grid afterwards, but only if the view has
 * not been disposed while it ran. Save and Test both commit the cell being edited first, so the
 * grid's current text is used.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// One workflow's steps, edited in place in the grid and saved together, plus a new step and the
/// test dialog. The test services are taken here because this view is the only one that opens
/// <see cref="WorkflowTestDialog"/>.
/// </summary>
public class WorkflowDetailView : UserControl, INavigationAware, IDefaultActionView, ICancelActionView, IKeyboardCommandsView
{
    /// <summary>
    /// The channel combo lists display names built from this array in the same order, so combo
    /// index i means NewStepChannels[i].
    /// </summary>
    private static readonly CommunicationProvider[] NewStepChannels = [CommunicationProvider.WhatsAppDesktop, CommunicationProvider.WhatsAppApi];

    private readonly WorkflowDetailViewModel _viewModel;
    /// <summary>
    /// These services are only passed on to the test dialog.
    /// </summary>
    private readonly IWorkflowTestService _testService;
    private readonly IWorkItemService _workItemService;
    private readonly IModuleUiVocabulary _vocabulary;

    public WorkflowDetailView(
        WorkflowDetailViewModel viewModel,
        IWorkflowTestService testService,
        IWorkItemService workItemService,
        IModuleUiVocabulary vocabulary)
    {
        _viewModel = viewModel;
        _testService = testService;
        _workItemService = workItemService;
        _vocabulary = vocabulary;
        InitializeComponent();
        // The ampersands make S and C access keys, replacing the plain texts set in
        // InitializeComponent.
        saveButton.Text = "&Save";
        cancelButton.Text = "&Cancel";
        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    public IButtonControl DefaultAction => saveButton;

    public IButtonControl CancelAction => cancelButton;

    public bool TryProcessShortcut(Keys keyData) => KeyboardCommands.TrySave(keyData, saveButton);

    /// <summary>
    /// The load is started and not awaited, so navigation finishes at once and the grid fills when
    /// the load completes.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _ = ApplyParameterAsync(parameter);

    private async Task ApplyParameterAsync(object? parameter)
    {
        await _viewModel.ApplyParameterAsync(parameter);
        // The user may leave the view while the load runs, and a disposed grid must not be
        // rebound.
        if (!IsDisposed)
            WinFormsViewBinding.ResetGridDataSource(stepsGrid, _viewModel.Steps);
    }

    private void WireViewModel()
    {
        titleLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(WorkflowDetailViewModel.HeaderText), false, DataSourceUpdateMode.OnPropertyChanged);
        metaLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(WorkflowDetailViewModel.MetaText), false, DataSourceUpdateMode.OnPropertyChanged);
        hintLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(WorkflowDetailViewModel.PreferredSendTimeHint), false, DataSourceUpdateMode.OnPropertyChanged);
        toggleActiveButton.DataBindings.Add(nameof(Button.Text), _viewModel, nameof(WorkflowDetailViewModel.ToggleActiveLabel), false, DataSourceUpdateMode.OnPropertyChanged);
        sendImmediatelyCheckBox.DataBindings.Add(nameof(CheckBox.Checked), _viewModel, nameof(WorkflowDetailViewModel.SendImmediately), false, DataSourceUpdateMode.OnPropertyChanged);
        // The time picker is usable only when sending is not immediate.
        WinFormsViewBinding.BindEnabled(sendTimePicker, _viewModel, () => !_viewModel.SendImmediately, nameof(WorkflowDetailViewModel.SendImmediately));

        // TimeOnly has no picker of its own: the picker shows it on today's date and hands back
        // only the time of day. Writing back an equal value raises nothing, so this cannot loop.
        void ShowSendTime() => sendTimePicker.Value = DateTime.Today.Add(_viewModel.PreferredSendTime.ToTimeSpan());
        ShowSendTime();
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(WorkflowDetailViewModel.PreferredSendTime))
                ShowSendTime();
        };
        // Only the time of day is kept. For example, a picker value of 14:30 today becomes
        // TimeOnly 14:30.
        sendTimePicker.ValueChanged += (_, _) => _viewModel.PreferredSendTime = TimeOnly.FromDateTime(sendTimePicker.Value);

        // With auto-generation off, only the columns added below appear, in this order.
        stepsGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(stepsGrid);
        stepsGrid.DataSource = _viewModel.Steps;
        AddColumn(nameof(WorkflowStepOverrideItem.Sequence), "#", 5f, readOnly: true);
        AddColumn(nameof(WorkflowStepOverrideItem.Name), "Step", 18f);
        AddColumn(nameof(WorkflowStepOverrideItem.OffsetDays), "Offset days", 9f);
        stepsGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(WorkflowStepOverrideItem.IsActive), HeaderText = "Active", FillWeight = 7f });
        // The column is kept so CellFormatting can recognise its cells by index.
        var channelColumn = AddColumn(nameof(WorkflowStepOverrideItem.ActionType), "Channel", 12f, readOnly: true);
        AddColumn(nameof(WorkflowStepOverrideItem.TemplateTitle), "Template", 14f, readOnly: true);
        AddColumn(nameof(WorkflowStepOverrideItem.TemplateContent), "Message", 35f);
        stepsGrid.CellFormatting += (_, e) =>
        {
            // The stored channel string is swapped for its display name. FormattingApplied stops
            // the grid from formatting the value any further.
            if (e.ColumnIndex == channelColumn.Index && e.Value is string channel)
            {
                e.Value = UiDisplayNames.Channel(channel);
                e.FormattingApplied = true;
            }
        };

        newStepChannelComboBox.DataSource = NewStepChannels.Select(channel => UiDisplayNames.Channel(channel.ToString())).ToList();

        saveButton.Click += async (_, _) =>
        {
            // A cell still being typed in is committed first, so Save sends what is on screen.
            stepsGrid.EndEdit();
            await _viewModel.SaveCommand.ExecuteAsync(null);
        };
        cancelButton.Click += (_, _) => _viewModel.CancelCommand.Execute(null);
        // Toggling may change the steps, so the grid is rebound afterwards if the view still
        // exists.
        toggleActiveButton.Click += async (_, _) =>
        {
            await _viewModel.ToggleActiveCommand.ExecuteAsync(null);
            if (!IsDisposed)
                WinFormsViewBinding.ResetGridDataSource(stepsGrid, _viewModel.Steps);
        };
        addStepButton.Click += async (_, _) => await AddStepAsync();
        testButton.Click += (_, _) =>
        {
            stepsGrid.EndEdit();
            // The dialog gets a new list of the current step items, so steps added to the view
            // model later do not change its list. The using block disposes it once the modal call
            // returns.
            using var dialog = new WorkflowTestDialog(
                _viewModel.HeaderText,
                _viewModel.ModuleType,
                _viewModel.Steps.ToList(),
                _testService,
                _workItemService,
                _vocabulary);
            WinFormsUiThread.ShowDialog(dialog, this);
        };

        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage,
            nameof(WorkflowDetailViewModel.ErrorMessage), nameof(WorkflowDetailViewModel.HasErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(WorkflowDetailViewModel.IsBusy));
    }

    /// <summary>
    /// A cleared cell hands the item an empty string rather than null, as the step's text
    /// properties are not nullable.
    /// </summary>
    private DataGridViewTextBoxColumn AddColumn(string property, string header, float weight, bool readOnly = false)
    {
        var column = new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = weight, ReadOnly = readOnly };
        // Cleared text cells write an empty string back to the item.
        column.DefaultCellStyle.DataSourceNullValue = string.Empty;
        stepsGrid.Columns.Add(column);
        return column;
    }

    private async Task AddStepAsync()
    {
        // The offset comes from a −365 to 365 box and is cast to int. Math.Max turns a
        // SelectedIndex of −1 (no selection) into 0, which picks WhatsAppDesktop.
        var added = await _viewModel.AddStepAsync(
            newStepNameTextBox.Text,
            (int)newStepOffsetUpDown.Value,
            newStepActiveCheckBox.Checked,
            NewStepChannels[Math.Max(0, newStepChannelComboBox.SelectedIndex)],
            newStepBodyTextBox.Text);
        if (IsDisposed)
            return;

        // The grid is rebound whether or not the step was added.
        WinFormsViewBinding.ResetGridDataSource(stepsGrid, _viewModel.Steps);
        // The inputs are kept after a refusal so the message can be corrected.
        if (added)
        {
            // Only the name, message and offset are cleared, so the chosen channel and the Active
            // box carry over to the next step.
            newStepNameTextBox.Clear();
            newStepBodyTextBox.Clear();
            newStepOffsetUpDown.Value = 0;
        }
    }

    private IContainer? components;
    private Label titleLabel = null!;
    private Label metaLabel = null!;
    private Button saveButton = null!;
    private Button cancelButton = null!;
    private Button toggleActiveButton = null!;
    private Button testButton = null!;
    private CheckBox sendImmediatelyCheckBox = null!;
    private DateTimePicker sendTimePicker = null!;
    private Label hintLabel = null!;
    private DataGridView stepsGrid = null!;
    private Label newStepLabel = null!;
    private TextBox newStepNameTextBox = null!;
    private NumericUpDown newStepOffsetUpDown = null!;
    private ComboBox newStepChannelComboBox = null!;
    private CheckBox newStepActiveCheckBox = null!;
    private TextBox newStepBodyTextBox = null!;
    private Button addStepButton = null!;
    private Label errorLabel = null!;
    private ProgressBar busyProgressBar = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Every control is placed at a fixed position. Only the grid stretches, being anchored left
    /// and right, and AutoScroll lets the 760 × 600 layout scroll inside a smaller host. The grid
    /// and the offset box are set up between BeginInit and EndInit.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        titleLabel = new Label { Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) };
        metaLabel = new Label { ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(24, 56) };
        saveButton = new Button { Text = "Save", Location = new Point(24, 84), Size = new Size(100, 30) };
        cancelButton = new Button { Text = "Cancel", Location = new Point(132, 84), Size = new Size(100, 30) };
        toggleActiveButton = new Button { Text = "Deactivate", Location = new Point(240, 84), Size = new Size(110, 30) };
        testButton = new Button { Text = "Test workflow", Location = new Point(358, 84), Size = new Size(120, 30) };
        sendImmediatelyCheckBox = new CheckBox { Text = "Send immediately", AutoSize = true, Location = new Point(24, 130) };
        sendTimePicker = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Location = new Point(280, 127), Size = new Size(110, 23) };
        hintLabel = new Label { ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(24, 158) };
        stepsGrid = new DataGridView
        {
            Location = new Point(24, 184),
            Size = new Size(712, 220),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false
        };
        newStepLabel = new Label { Text = "Add a step (name, offset days from the due date, channel, message):", AutoSize = true, Location = new Point(24, 420) };
        newStepNameTextBox = new TextBox { Location = new Point(24, 444), Size = new Size(200, 23) };
        newStepOffsetUpDown = new NumericUpDown { Location = new Point(236, 444), Size = new Size(80, 23), Minimum = -365, Maximum = 365 };
        newStepChannelComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(328, 444), Size = new Size(170, 23) };
        newStepActiveCheckBox = new CheckBox { Text = "Active", Checked = true, AutoSize = true, Location = new Point(512, 446) };
        newStepBodyTextBox = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Location = new Point(24, 476), Size = new Size(592, 60), Text = string.Empty };
        addStepButton = new Button { Text = "Add step", Location = new Point(628, 476), Size = new Size(108, 30) };
        errorLabel = new Label { ForeColor = Color.Firebrick, AutoSize = true, Location = new Point(24, 548), MaximumSize = new Size(712, 0) };
        busyProgressBar = new ProgressBar { Location = new Point(24, 580), Size = new Size(712, 8), Style = ProgressBarStyle.Marquee, Visible = false };
        ((ISupportInitialize)stepsGrid).BeginInit();
        ((ISupportInitialize)newStepOffsetUpDown).BeginInit();
        SuspendLayout();

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        AutoScroll = true;
        Controls.AddRange(new Control[]
        {
            busyProgressBar, errorLabel, addStepButton, newStepBodyTextBox, newStepActiveCheckBox, newStepChannelComboBox,
            newStepOffsetUpDown, newStepNameTextBox, newStepLabel, stepsGrid, hintLabel, sendTimePicker,
            sendImmediatelyCheckBox, testButton, toggleActiveButton, cancelButton, saveButton, metaLabel, titleLabel
        });
        Name = "WorkflowDetailView";
        Size = new Size(760, 600);
        ((ISupportInitialize)newStepOffsetUpDown).EndInit();
        ((ISupportInitialize)stepsGrid).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
