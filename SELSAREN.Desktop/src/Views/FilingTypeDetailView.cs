/*
 * A WinForms editor for one filing type record, backed by FilingTypeDetailViewModel. The
 * constructor builds the controls, binds the text, number, check and combo controls two-way to
 * view-model properties, and routes Save and Cancel clicks to the view model's commands. On
 * navigation, the parameter is handed to the view model asynchronously; the layout flags and tab
 * order are then reapplied. Later changes to ShowMonthPicker or IsCodeReadOnly reapply the layout
 * through PropertyChanged. Enter, Escape and Ctrl+S reach the two buttons through the navigation
 * interfaces.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public class FilingTypeDetailView : UserControl, INavigationAware, IDefaultActionView, ICancelActionView, IKeyboardCommandsView
{
    private readonly FilingTypeDetailViewModel _viewModel;

    public FilingTypeDetailView(FilingTypeDetailViewModel viewModel)
    {
        _viewModel = viewModel;
        // Every control field is null! until this runs, so it must come before any code that
        // touches a control.
        InitializeComponent();

        // Mnemonics on the action buttons (Alt+S / Alt+C).
        saveButton.Text = "&Save";
        cancelButton.Text = "&Cancel";

        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    // ENTER/ESC contract: Keys.Enter dispatches to the designated default action.
    public IButtonControl? DefaultAction => saveButton;

    // ENTER/ESC contract: Keys.Escape dispatches to the designated cancel action.
    public IButtonControl? CancelAction => cancelButton;

    // Keyboard shortcut: Ctrl+S dispatches to the save button.
    public bool TryProcessShortcut(Keys keyData) => KeyboardCommands.TrySave(keyData, saveButton);

    public void OnNavigatedTo(object? parameter)
    {
        // Returns at once without awaiting; the layout refresh happens later, when the view model
        // finishes applying the parameter.
        _ = ApplyParameterAsync(parameter);
    }

    private async Task ApplyParameterAsync(object? parameter)
    {
        await _viewModel.ApplyParameterAsync(parameter);
        // Runs only after the view model has applied the parameter, so the flags read here reflect
        // the loaded record; tab order is redone because visibility may have changed.
        ApplyLayout();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    /// <summary>
    /// Called both after navigation and whenever one of the two flags changes, keeping the month
    /// picker and code field in step with the view model.
    /// </summary>
    private void ApplyLayout()
    {
        monthLabel.Visible = _viewModel.ShowMonthPicker;
        monthComboBox.Visible = _viewModel.ShowMonthPicker;
        codeTextBox.ReadOnly = _viewModel.IsCodeReadOnly;
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes each edit to the view model as it happens, not only when the
        // control loses focus.
        titleLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(FilingTypeDetailViewModel.PageTitle), false, DataSourceUpdateMode.OnPropertyChanged);

        codeTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(FilingTypeDetailViewModel.Code), false, DataSourceUpdateMode.OnPropertyChanged);
        nameTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(FilingTypeDetailViewModel.Name), false, DataSourceUpdateMode.OnPropertyChanged);
        descriptionTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(FilingTypeDetailViewModel.Description), false, DataSourceUpdateMode.OnPropertyChanged);
        // The designer limits dayUpDown to 1 through 31, so DayOfMonth can only receive values in
        // that range from this control.
        dayUpDown.DataBindings.Add(nameof(NumericUpDown.Value), _viewModel, nameof(FilingTypeDetailViewModel.DayOfMonth), false, DataSourceUpdateMode.OnPropertyChanged);
        activeCheckBox.DataBindings.Add(nameof(CheckBox.Checked), _viewModel, nameof(FilingTypeDetailViewModel.IsActive), false, DataSourceUpdateMode.OnPropertyChanged);

        // The item list is assigned before the SelectedItem binding so the bound PaymentFrequency
        // can be matched against existing items.
        frequencyComboBox.DataSource = _viewModel.FrequencyOptions;
        frequencyComboBox.DataBindings.Add(nameof(ComboBox.SelectedItem), _viewModel, nameof(FilingTypeDetailViewModel.PaymentFrequency), false, DataSourceUpdateMode.OnPropertyChanged);

        // The list shows each MonthOption's Label while DefaultMonth is bound to its Value;
        // formatting is enabled so the binding converts between the two types.
        monthComboBox.DisplayMember = nameof(MonthOption.Label);
        monthComboBox.ValueMember = nameof(MonthOption.Value);
        monthComboBox.DataSource = _viewModel.MonthOptions;
        monthComboBox.DataBindings.Add(nameof(ComboBox.SelectedValue), _viewModel, nameof(FilingTypeDetailViewModel.DefaultMonth), true, DataSourceUpdateMode.OnPropertyChanged);

        saveButton.Click += async (_, _) => await _viewModel.SaveCommand.ExecuteAsync(null);
        cancelButton.Click += (_, _) => _viewModel.CancelCommand.Execute(null);

        // The error label is shown only while ErrorMessage contains non-whitespace text.
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => !string.IsNullOrWhiteSpace(_viewModel.ErrorMessage), nameof(FilingTypeDetailViewModel.ErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(FilingTypeDetailViewModel.IsBusy));

        // Only the two layout flags are handled here; every other property reaches the controls
        // through the bindings above.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FilingTypeDetailViewModel.ShowMonthPicker)
                || e.PropertyName == nameof(FilingTypeDetailViewModel.IsCodeReadOnly))
            {
                ApplyLayout();
            }
        };
    }

    private System.ComponentModel.IContainer? components = null;

    /// <summary>
    /// Releases the components container; the child controls themselves are disposed by the base
    /// class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private System.Windows.Forms.Label titleLabel = null!;
    private System.Windows.Forms.Label codeLabel = null!;
    private System.Windows.Forms.TextBox codeTextBox = null!;
    private System.Windows.Forms.Label nameLabel = null!;
    private System.Windows.Forms.TextBox nameTextBox = null!;
    private System.Windows.Forms.Label descriptionLabel = null!;
    private System.Windows.Forms.TextBox descriptionTextBox = null!;
    private System.Windows.Forms.Label frequencyLabel = null!;
    private System.Windows.Forms.ComboBox frequencyComboBox = null!;
    private System.Windows.Forms.Label monthLabel = null!;
    private System.Windows.Forms.ComboBox monthComboBox = null!;
    private System.Windows.Forms.Label dayLabel = null!;
    private System.Windows.Forms.NumericUpDown dayUpDown = null!;
    private System.Windows.Forms.CheckBox activeCheckBox = null!;
    private System.Windows.Forms.Button saveButton = null!;
    private System.Windows.Forms.Button cancelButton = null!;
    private System.Windows.Forms.Label errorLabel = null!;
    private System.Windows.Forms.ProgressBar busyProgressBar = null!;

    /// <summary>
    /// BeginInit and EndInit on dayUpDown bracket its Minimum and Maximum settings, and layout is
    /// suspended until all controls are added.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new System.Windows.Forms.Label();
        codeLabel = new System.Windows.Forms.Label();
        codeTextBox = new System.Windows.Forms.TextBox();
        nameLabel = new System.Windows.Forms.Label();
        nameTextBox = new System.Windows.Forms.TextBox();
        descriptionLabel = new System.Windows.Forms.Label();
        descriptionTextBox = new System.Windows.Forms.TextBox();
        frequencyLabel = new System.Windows.Forms.Label();
        frequencyComboBox = new System.Windows.Forms.ComboBox();
        monthLabel = new System.Windows.Forms.Label();
        monthComboBox = new System.Windows.Forms.ComboBox();
        dayLabel = new System.Windows.Forms.Label();
        dayUpDown = new System.Windows.Forms.NumericUpDown();
        activeCheckBox = new System.Windows.Forms.CheckBox();
        saveButton = new System.Windows.Forms.Button();
        cancelButton = new System.Windows.Forms.Button();
        errorLabel = new System.Windows.Forms.Label();
        busyProgressBar = new System.Windows.Forms.ProgressBar();
        ((System.ComponentModel.ISupportInitialize)(dayUpDown)).BeginInit();
        SuspendLayout();
        //
        // titleLabel
        //
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, System.Drawing.FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new System.Drawing.Point(24, 20);
        //
        // codeLabel + codeTextBox
        //
        codeLabel.Text = "Code";
        codeLabel.AutoSize = true;
        codeLabel.Location = new System.Drawing.Point(24, 64);
        codeTextBox.Location = new System.Drawing.Point(24, 86);
        codeTextBox.Size = new System.Drawing.Size(160, 23);
        //
        // nameLabel + nameTextBox
        //
        nameLabel.Text = "Name";
        nameLabel.AutoSize = true;
        nameLabel.Location = new System.Drawing.Point(220, 64);
        nameTextBox.Location = new System.Drawing.Point(220, 86);
        nameTextBox.Size = new System.Drawing.Size(280, 23);
        //
        // descriptionLabel + descriptionTextBox
        //
        descriptionLabel.Text = "Description";
        descriptionLabel.AutoSize = true;
        descriptionLabel.Location = new System.Drawing.Point(24, 124);
        descriptionTextBox.Location = new System.Drawing.Point(24, 146);
        descriptionTextBox.Size = new System.Drawing.Size(476, 80);
        descriptionTextBox.Multiline = true;
        //
        // frequencyLabel + frequencyComboBox
        //
        frequencyLabel.Text = "Frequency";
        frequencyLabel.AutoSize = true;
        frequencyLabel.Location = new System.Drawing.Point(24, 244);
        frequencyComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        frequencyComboBox.Location = new System.Drawing.Point(24, 266);
        frequencyComboBox.Size = new System.Drawing.Size(160, 23);
        //
        // monthLabel + monthComboBox
        //
        monthLabel.Text = "Deadline month";
        monthLabel.AutoSize = true;
        monthLabel.Location = new System.Drawing.Point(220, 244);
        monthComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        monthComboBox.Location = new System.Drawing.Point(220, 266);
        monthComboBox.Size = new System.Drawing.Size(160, 23);
        //
        // dayLabel + dayUpDown
        //
        dayLabel.Text = "Deadline day";
        dayLabel.AutoSize = true;
        dayLabel.Location = new System.Drawing.Point(400, 244);
        dayUpDown.Location = new System.Drawing.Point(400, 266);
        dayUpDown.Size = new System.Drawing.Size(100, 23);
        dayUpDown.Minimum = 1;
        dayUpDown.Maximum = 31;
        //
        // activeCheckBox
        //
        activeCheckBox.Text = "Active";
        activeCheckBox.AutoSize = true;
        activeCheckBox.Location = new System.Drawing.Point(24, 312);
        //
        // saveButton + cancelButton
        //
        saveButton.Text = "Save";
        saveButton.Location = new System.Drawing.Point(24, 352);
        saveButton.Size = new System.Drawing.Size(100, 32);
        cancelButton.Text = "Cancel";
        cancelButton.Location = new System.Drawing.Point(136, 352);
        cancelButton.Size = new System.Drawing.Size(100, 32);
        //
        // errorLabel
        //
        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new System.Drawing.Point(24, 400);
        errorLabel.MaximumSize = new System.Drawing.Size(476, 0);
        //
        // busyProgressBar
        //
        busyProgressBar.Location = new System.Drawing.Point(24, 440);
        busyProgressBar.Size = new System.Drawing.Size(476, 8);
        busyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;
        //
        // FilingTypeDetailView
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        AutoScroll = true;
        Controls.AddRange(new System.Windows.Forms.Control[] { busyProgressBar, errorLabel, cancelButton, saveButton, activeCheckBox, dayUpDown, dayLabel, monthComboBox, monthLabel, frequencyComboBox, frequencyLabel, descriptionTextBox, descriptionLabel, nameTextBox, nameLabel, codeTextBox, codeLabel, titleLabel });
        Name = "FilingTypeDetailView";
        Size = new System.Drawing.Size(540, 480);
        ((System.ComponentModel.ISupportInitialize)(dayUpDown)).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
