/*
 * Runs a multi-step setup wizard for filing types, reminder workflows, workflow steps with their
 * message templates, a documents root folder and reply keywords, with all wizard state kept in
 * CaSetupViewModel. The constructor builds every control in code and then wires two-way data
 * bindings and event handlers to the view model. OnNavigatedTo starts the view model's
 * asynchronous load, and when that finishes the view fills the combo boxes, shows the panels for
 * the current step and refreshes the buttons. Each step has its own panel, and all of them sit at
 * the same position; the view model's Is…Step flags decide which ones are visible. Later changes
 * arrive through PropertyChanged, CanExecuteChanged and the placeholder collection and trigger the
 * same refresh. Combo boxes and numeric inputs are synced by hand in both directions rather than
 * through data binding.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Implements INavigationAware so the navigation host can pass in a parameter, and
/// IDefaultActionView so the host can ask which button acts as the default for the current step.
/// </summary>
public class CaSetupView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly CaSetupViewModel _viewModel;
    /// <summary>
    /// Held so that InitializeAsync can hand it to the view model after OnNavigatedTo has already
    /// returned.
    /// </summary>
    private object? _navigationParameter;

    /// <summary>
    /// Container released in Dispose.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    /// <summary>
    /// Marked null! because InitializeComponent assigns every control field before WireViewModel or
    /// any handler reads them.
    /// </summary>
    private Label titleLabel = null!;
    private Label progressLabel = null!;
    private Panel introPanel = null!;
    private Panel filingPanel = null!;
    private Panel workflowPanel = null!;
    private Panel stepPanel = null!;
    private Panel addNewPromptPanel = null!;
    private Panel addNewFilingPanel = null!;
    private Panel documentsPanel = null!;
    private Panel keywordsPanel = null!;
    private Panel completePanel = null!;
    private Label introLabel = null!;
    private Label filingCodeLabel = null!;
    private TextBox filingCodeTextBox = null!;
    private Label filingNameLabel = null!;
    private TextBox filingNameTextBox = null!;
    private Label filingDescriptionLabel = null!;
    private TextBox filingDescriptionTextBox = null!;
    private Label frequencyLabel = null!;
    private ComboBox frequencyCombo = null!;
    private Label monthLabel = null!;
    private ComboBox monthCombo = null!;
    private Label dayLabel = null!;
    private NumericUpDown dayOfMonthNumeric = null!;
    private CheckBox filingActiveCheckBox = null!;
    private Label workflowNameLabel = null!;
    private TextBox workflowNameTextBox = null!;
    private Label workflowDescriptionLabel = null!;
    private TextBox workflowDescriptionTextBox = null!;
    private CheckBox workflowActiveCheckBox = null!;
    private Label stepNameLabel = null!;
    private TextBox stepNameTextBox = null!;
    private Label stepOffsetLabel = null!;
    private NumericUpDown stepOffsetNumeric = null!;
    private CheckBox stepActiveCheckBox = null!;
    private Label templateCodeLabel = null!;
    private TextBox templateCodeTextBox = null!;
    private Label templateNameLabel = null!;
    private TextBox templateNameTextBox = null!;
    private Label templateBodyLabel = null!;
    private TextBox templateBodyTextBox = null!;
    private Label placeholdersLabel = null!;
    private FlowLayoutPanel placeholderChipsPanel = null!;
    private Label templateStatusCaptionLabel = null!;
    private Label templateStatusLabel = null!;
    private Button submitTemplateButton = null!;
    private Button addStepButton = null!;
    private Label addNewPromptLabel = null!;
    private Button startAddNewButton = null!;
    private Button skipAddNewButton = null!;
    private Label newFilingCodeLabel = null!;
    private TextBox newFilingCodeTextBox = null!;
    private Label newFilingNameLabel = null!;
    private TextBox newFilingNameTextBox = null!;
    private Label newFilingDescriptionLabel = null!;
    private TextBox newFilingDescriptionTextBox = null!;
    private Label newFrequencyLabel = null!;
    private ComboBox newFrequencyCombo = null!;
    private Label newMonthLabel = null!;
    private ComboBox newMonthCombo = null!;
    private Label newDayLabel = null!;
    private NumericUpDown newDayOfMonthNumeric = null!;
    private CheckBox newFilingActiveCheckBox = null!;
    private Label newWorkflowNameLabel = null!;
    private TextBox newWorkflowNameTextBox = null!;
    private Label newWorkflowDescriptionLabel = null!;
    private TextBox newWorkflowDescriptionTextBox = null!;
    private CheckBox newWorkflowActiveCheckBox = null!;
    private Label documentsHelpLabel = null!;
    private TextBox documentsRootTextBox = null!;
    private Button browseDocumentsButton = null!;
    private Label keywordsHelpLabel = null!;
    private TextBox keywordsTextBox = null!;
    private Label completeHelpLabel = null!;
    private Button backButton = null!;
    private Button nextButton = null!;
    private Button finishButton = null!;
    private Label errorLabel = null!;
    private Label statusLabel = null!;
    private ProgressBar busyProgressBar = null!;

    public CaSetupView(CaSetupViewModel viewModel)
    {
        _viewModel = viewModel;
        // InitializeComponent must run first, because WireViewModel adds bindings and handlers to
        // the controls it creates.
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Complete step gives finishButton, the add-new prompt step gives skipAddNewButton because
    /// nextButton is hidden there, and every other step gives nextButton. This matches the
    /// visibility rules in UpdateCommandButtons.
    /// </summary>
    public IButtonControl? DefaultAction =>
        !_viewModel.IsCompleteStep
            ? (!_viewModel.IsAddNewPromptStep ? nextButton : skipAddNewButton)
            : finishButton;

    public void OnNavigatedTo(object? parameter)
    {
        _navigationParameter = parameter;
        // The task is discarded, so navigation returns at once and the controls sync only after
        // the view model finishes loading.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        await _viewModel.InitializeAsync(_navigationParameter);

        // The control can be disposed while the load is awaited, and touching its controls
        // afterwards would throw, so the sync is skipped.
        if (IsDisposed)
        {
            return;
        }

        // The combos are filled before visibility and buttons are refreshed, so the month and
        // frequency pickers already hold the view model's values when they become visible.
        SyncFrequencyCombos();
        SyncMonthCombos();
        ApplyStepVisibility();
        UpdateCommandButtons();
        RebuildPlaceholderChips();
    }

    private void WireViewModel()
    {
        // Step flags, busy state and frequency changes all come through here; text fields are
        // handled by the bindings below.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.GoNextCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.GoBackCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.FinishCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.SubmitTemplateCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        // Chips are rebuilt whenever the set of placeholder names changes, not only when the
        // editor is shown.
        _viewModel.PlaceholderNames.CollectionChanged += (_, _) => RebuildPlaceholderChips();

        Bind(introLabel, nameof(Label.Text), nameof(CaSetupViewModel.IntroText));
        Bind(progressLabel, nameof(Label.Text), nameof(CaSetupViewModel.ProgressText));

        Bind(filingCodeTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.FilingCode));
        Bind(filingNameTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.FilingName));
        Bind(filingDescriptionTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.FilingDescription));
        Bind(filingActiveCheckBox, nameof(CheckBox.Checked), nameof(CaSetupViewModel.FilingIsActive));

        Bind(workflowNameTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.WorkflowName));
        Bind(workflowDescriptionTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.WorkflowDescription));
        Bind(workflowActiveCheckBox, nameof(CheckBox.Checked), nameof(CaSetupViewModel.WorkflowIsActive));

        Bind(stepNameTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.StepName));
        Bind(stepActiveCheckBox, nameof(CheckBox.Checked), nameof(CaSetupViewModel.StepIsActive));

        Bind(templateCodeTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.TemplateCode));
        Bind(templateNameTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.TemplateName));
        Bind(templateBodyTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.TemplateContent));
        Bind(templateStatusLabel, nameof(Label.Text), nameof(CaSetupViewModel.TemplateApprovalStatus));

        Bind(newFilingCodeTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.NewFilingCode));
        Bind(newFilingNameTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.NewFilingName));
        Bind(newFilingDescriptionTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.NewFilingDescription));
        Bind(newFilingActiveCheckBox, nameof(CheckBox.Checked), nameof(CaSetupViewModel.NewFilingIsActive));

        Bind(newWorkflowNameTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.NewWorkflowName));
        Bind(newWorkflowDescriptionTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.NewWorkflowDescription));
        Bind(newWorkflowActiveCheckBox, nameof(CheckBox.Checked), nameof(CaSetupViewModel.NewWorkflowIsActive));

        Bind(documentsRootTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.DocumentsRootFolder));

        Bind(keywordsTextBox, nameof(TextBox.Text), nameof(CaSetupViewModel.SubmittedKeywords));

        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(CaSetupViewModel.ErrorMessage));

        WinFormsViewBinding.BindMessageLabel(
            statusLabel,
            _viewModel,
            () => _viewModel.StatusMessage,
            () => _viewModel.HasStatusMessage,
            nameof(CaSetupViewModel.StatusMessage));

        // The combos are not data-bound. These handlers push the selected item into the view
        // model, and SyncFrequencyCombos pushes values back. The type test ignores a null
        // selection, which occurs while a DataSource is being assigned.
        frequencyCombo.SelectedIndexChanged += (_, _) =>
        {
            if (frequencyCombo.SelectedItem is string value)
            {
                _viewModel.PaymentFrequency = value;
            }
        };

        newFrequencyCombo.SelectedIndexChanged += (_, _) =>
        {
            if (newFrequencyCombo.SelectedItem is string value)
            {
                _viewModel.NewPaymentFrequency = value;
            }
        };

        // Items are MonthItem records built in SyncMonthCombos, so only the numeric month reaches
        // the view model.
        monthCombo.SelectedIndexChanged += (_, _) =>
        {
            if (monthCombo.SelectedItem is MonthItem item)
            {
                _viewModel.DefaultMonth = item.Value;
            }
        };

        newMonthCombo.SelectedIndexChanged += (_, _) =>
        {
            if (newMonthCombo.SelectedItem is MonthItem item)
            {
                _viewModel.NewDefaultMonth = item.Value;
            }
        };

        // NumericUpDown holds a decimal, so the value is cast; its Minimum and Maximum, set in
        // PlaceNumeric, already limit it to whole-number ranges.
        dayOfMonthNumeric.ValueChanged += (_, _) =>
            _viewModel.DayOfMonth = (int)dayOfMonthNumeric.Value;

        newDayOfMonthNumeric.ValueChanged += (_, _) =>
            _viewModel.NewDayOfMonth = (int)newDayOfMonthNumeric.Value;

        stepOffsetNumeric.ValueChanged += (_, _) =>
            _viewModel.StepOffsetDays = (int)stepOffsetNumeric.Value;

        // Back, start, skip and add-step run synchronously. Next, finish and submit are awaited
        // inside async lambdas, so the UI thread stays responsive while they run.
        backButton.Click += (_, _) => _viewModel.GoBackCommand.Execute(null);
        nextButton.Click += async (_, _) => await _viewModel.GoNextCommand.ExecuteAsync(null);
        finishButton.Click += async (_, _) => await _viewModel.FinishCommand.ExecuteAsync(null);
        submitTemplateButton.Click += async (_, _) => await _viewModel.SubmitTemplateCommand.ExecuteAsync(null);
        startAddNewButton.Click += (_, _) => _viewModel.StartAddNewCommand.Execute(null);
        skipAddNewButton.Click += (_, _) => _viewModel.SkipAddNewCommand.Execute(null);
        addStepButton.Click += (_, _) => _viewModel.AddNewStepRowCommand.Execute(null);
        browseDocumentsButton.Click += (_, _) => BrowseDocumentsRoot();
    }

    /// <summary>
    /// formattingEnabled is true, and OnPropertyChanged writes to the view model on every keystroke
    /// or check change instead of waiting for validation.
    /// </summary>
    private void Bind(Control control, string controlProperty, string viewModelProperty) =>
        control.DataBindings.Add(controlProperty, _viewModel, viewModelProperty, true, DataSourceUpdateMode.OnPropertyChanged);

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null name means every property may have changed, and every name starting with "Is"
        // covers the step flags and IsBusy. Either case causes a full refresh of panels, buttons
        // and combos. The frequency names are listed because they decide whether a month picker is
        // shown.
        if (e.PropertyName is null
            || e.PropertyName.StartsWith("Is", StringComparison.Ordinal)
            || e.PropertyName is nameof(CaSetupViewModel.CurrentPhase)
                or nameof(CaSetupViewModel.ShowMonthPicker)
                or nameof(CaSetupViewModel.PaymentFrequency)
                or nameof(CaSetupViewModel.NewPaymentFrequency)
                or nameof(CaSetupViewModel.TemplateSubmitRequired)
                or nameof(CaSetupViewModel.IsBusy))
        {
            ApplyStepVisibility();
            UpdateCommandButtons();
            SyncFrequencyCombos();
            SyncMonthCombos();
        }

        // The equality check stops a loop: ValueChanged writes to the view model, which raises
        // this event again with the same value. Clamp is needed because assigning a value outside
        // Minimum or Maximum throws; for example, a DayOfMonth of 0 shows as 1 and 40 shows as 31.
        if (e.PropertyName == nameof(CaSetupViewModel.DayOfMonth) && dayOfMonthNumeric.Value != _viewModel.DayOfMonth)
        {
            dayOfMonthNumeric.Value = Clamp(_viewModel.DayOfMonth, 1, 31);
        }

        if (e.PropertyName == nameof(CaSetupViewModel.NewDayOfMonth) && newDayOfMonthNumeric.Value != _viewModel.NewDayOfMonth)
        {
            newDayOfMonthNumeric.Value = Clamp(_viewModel.NewDayOfMonth, 1, 31);
        }

        if (e.PropertyName == nameof(CaSetupViewModel.StepOffsetDays) && stepOffsetNumeric.Value != _viewModel.StepOffsetDays)
        {
            // The range -365..365 matches the Minimum and Maximum given to stepOffsetNumeric in
            // InitializeComponent.
            stepOffsetNumeric.Value = Clamp(_viewModel.StepOffsetDays, -365, 365);
        }

        if (e.PropertyName == nameof(CaSetupViewModel.IsBusy))
        {
            busyProgressBar.Visible = _viewModel.IsBusy;
            busyProgressBar.Style = ProgressBarStyle.Marquee;
        }
    }

    /// <summary>
    /// The content panels overlap, so this method alone decides what the user sees. stepPanel is
    /// shared by the step-detail step and the add-new-steps step.
    /// </summary>
    private void ApplyStepVisibility()
    {
        introPanel.Visible = _viewModel.IsIntroStep;
        filingPanel.Visible = _viewModel.IsFilingTypeStep;
        workflowPanel.Visible = _viewModel.IsWorkflowStep;
        stepPanel.Visible = _viewModel.IsWorkflowStepDetailStep || _viewModel.IsAddNewStepsStep;
        addNewPromptPanel.Visible = _viewModel.IsAddNewPromptStep;
        addNewFilingPanel.Visible = _viewModel.IsAddNewFilingStep;
        documentsPanel.Visible = _viewModel.IsDocumentsRootStep;
        keywordsPanel.Visible = _viewModel.IsKeywordsStep;
        completePanel.Visible = _viewModel.IsCompleteStep;

        monthCombo.Visible = _viewModel.IsFilingTypeStep && _viewModel.ShowMonthPicker;
        monthLabel.Visible = monthCombo.Visible;

        // For the add-new filing step, this view makes the month decision itself. Yearly matches
        // in any case, so "yearly" shows the picker and "Monthly" hides it. The built-in filing
        // step relies on ShowMonthPicker instead.
        newMonthCombo.Visible = _viewModel.IsAddNewFilingStep
                                && string.Equals(_viewModel.NewPaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase);
        newMonthLabel.Visible = newMonthCombo.Visible;

        addStepButton.Visible = _viewModel.IsAddNewStepsStep;

        var showTemplateEditor = _viewModel.IsWorkflowStepDetailStep || _viewModel.IsAddNewStepsStep;
        placeholdersLabel.Visible = showTemplateEditor;
        placeholderChipsPanel.Visible = showTemplateEditor;
        // submitTemplateButton is placed on the view itself, not on stepPanel, so hiding the step
        // panel does not hide it and it must be hidden here.
        submitTemplateButton.Visible = showTemplateEditor && _viewModel.TemplateSubmitRequired;

        if (showTemplateEditor)
        {
            RebuildPlaceholderChips();
        }
    }

    private void UpdateCommandButtons()
    {
        backButton.Visible = !_viewModel.IsIntroStep;
        backButton.Enabled = _viewModel.GoBackCommand.CanExecute(null);

        // Next is hidden on the complete step and on the add-new prompt step, where Finish or the
        // start/skip pair take its place. Finish and Next share one screen position.
        nextButton.Visible = !_viewModel.IsCompleteStep && !_viewModel.IsAddNewPromptStep;
        nextButton.Enabled = _viewModel.GoNextCommand.CanExecute(null);

        finishButton.Visible = _viewModel.IsCompleteStep;
        finishButton.Enabled = _viewModel.FinishCommand.CanExecute(null);

        startAddNewButton.Visible = _viewModel.IsAddNewPromptStep;
        skipAddNewButton.Visible = _viewModel.IsAddNewPromptStep;

        submitTemplateButton.Enabled = _viewModel.SubmitTemplateCommand.CanExecute(null);

        // Reapplied after each refresh so the default button follows the step that is now visible.
        DefaultActionBinder.Apply(this);
    }

    private void RebuildPlaceholderChips()
    {
        placeholderChipsPanel.SuspendLayout();
        placeholderChipsPanel.Controls.Clear();

        // Each chip shows the name wrapped as {{name}}. The click closure captures the name from
        // its own loop iteration, so every chip inserts its own token.
        foreach (var name in _viewModel.PlaceholderNames)
        {
            var chip = new Button
            {
                Text = "{{" + name + "}}",
                AutoSize = true,
                Margin = new Padding(0, 0, 8, 6),
                Tag = name
            };

            chip.Click += (_, _) => InsertPlaceholder(name);
            placeholderChipsPanel.Controls.Add(chip);
        }

        placeholderChipsPanel.ResumeLayout();
    }

    /// <summary>
    /// Inserts at the caret. For example, with text "Hi ", caret 3 and name Client, the text
    /// becomes "Hi {{Client}}" and the caret moves to 13, just past the token. A caret outside the
    /// text falls back to the end.
    /// </summary>
    private void InsertPlaceholder(string name)
    {
        var token = "{{" + name + "}}";
        var start = templateBodyTextBox.SelectionStart;
        var text = templateBodyTextBox.Text ?? string.Empty;
        if (start < 0 || start > text.Length)
        {
            start = text.Length;
        }

        templateBodyTextBox.Text = text.Insert(start, token);
        templateBodyTextBox.SelectionStart = start + token.Length;
        // Focus goes back to the body so the user can keep typing after the inserted token.
        templateBodyTextBox.Focus();

        _viewModel.TemplateContent = templateBodyTextBox.Text;
    }

    private void SyncFrequencyCombos()
    {
        // Both values are read before any DataSource is assigned. Assigning a DataSource selects
        // its first item and fires SelectedIndexChanged, which would overwrite the view model's
        // frequency.
        var paymentFrequency = _viewModel.PaymentFrequency;
        var newPaymentFrequency = _viewModel.NewPaymentFrequency;
        // The null check on frequencyCombo alone decides whether both combos get their lists, so
        // they are filled exactly once and together.
        if (frequencyCombo.DataSource is null)
        {
            // Each combo gets its own ToList copy. Two controls bound to the same list in one
            // binding context share a currency manager, so their selections would move together.
            frequencyCombo.DataSource = _viewModel.FrequencyOptions.ToList();
            newFrequencyCombo.DataSource = _viewModel.FrequencyOptions.ToList();
        }

        frequencyCombo.SelectedItem = paymentFrequency;
        newFrequencyCombo.SelectedItem = newPaymentFrequency;
    }

    private void SyncMonthCombos()
    {
        // Captured before the data sources are set, for the same reason as in SyncFrequencyCombos.
        var defaultMonth = _viewModel.DefaultMonth;
        var newDefaultMonth = _viewModel.NewDefaultMonth;
        if (monthCombo.DataSource is null)
        {
            var months = _viewModel.MonthOptions
                .Select(static item => new MonthItem(item.Value, item.Label))
                .ToList();

            monthCombo.DisplayMember = nameof(MonthItem.Label);
            monthCombo.ValueMember = nameof(MonthItem.Value);
            // Separate copies again, so the two month combos keep independent selections.
            monthCombo.DataSource = months.ToList();

            newMonthCombo.DisplayMember = nameof(MonthItem.Label);
            newMonthCombo.ValueMember = nameof(MonthItem.Value);
            newMonthCombo.DataSource = months.ToList();
        }

        SelectMonth(monthCombo, defaultMonth);
        SelectMonth(newMonthCombo, newDefaultMonth);
    }

    /// <summary>
    /// Scans for the item whose Value equals the month; for example, 3 selects the item with Value
    /// 3. If no item matches, the current selection is left unchanged.
    /// </summary>
    private static void SelectMonth(ComboBox combo, int month)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is MonthItem item && item.Value == month)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// The dialog opens at the current root folder and is owned by the hosting form. Cancelling
    /// leaves the view model untouched.
    /// </summary>
    private void BrowseDocumentsRoot()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select the root folder for CA documents",
            UseDescriptionForTitle = true,
            SelectedPath = _viewModel.DocumentsRootFolder
        };

        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _viewModel.DocumentsRootFolder = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Returns a decimal because NumericUpDown.Value is decimal; Clamp(400, -365, 365) gives 365
    /// and Clamp(-2, 1, 31) gives 1.
    /// </summary>
    private static decimal Clamp(int value, int min, int max) =>
        Math.Min(max, Math.Max(min, value));

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the whole layout in code. Every step panel gets the same bounds from
    /// ConfigureContentPanel and starts hidden. A running top offset passes through the Place
    /// helpers to stack the fields. The built-in filing code and workflow name boxes are read-only,
    /// while their add-new counterparts are editable. The numeric controls sit between BeginInit
    /// and EndInit while their ranges are set.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new Label();
        progressLabel = new Label();
        introPanel = new Panel();
        filingPanel = new Panel();
        workflowPanel = new Panel();
        stepPanel = new Panel();
        addNewPromptPanel = new Panel();
        addNewFilingPanel = new Panel();
        documentsPanel = new Panel();
        keywordsPanel = new Panel();
        completePanel = new Panel();
        introLabel = new Label();
        filingCodeLabel = new Label();
        filingCodeTextBox = new TextBox();
        filingNameLabel = new Label();
        filingNameTextBox = new TextBox();
        filingDescriptionLabel = new Label();
        filingDescriptionTextBox = new TextBox();
        frequencyLabel = new Label();
        frequencyCombo = new ComboBox();
        monthLabel = new Label();
        monthCombo = new ComboBox();
        dayLabel = new Label();
        dayOfMonthNumeric = new NumericUpDown();
        filingActiveCheckBox = new CheckBox();
        workflowNameLabel = new Label();
        workflowNameTextBox = new TextBox();
        workflowDescriptionLabel = new Label();
        workflowDescriptionTextBox = new TextBox();
        workflowActiveCheckBox = new CheckBox();
        stepNameLabel = new Label();
        stepNameTextBox = new TextBox();
        stepOffsetLabel = new Label();
        stepOffsetNumeric = new NumericUpDown();
        stepActiveCheckBox = new CheckBox();
        templateCodeLabel = new Label();
        templateCodeTextBox = new TextBox();
        templateNameLabel = new Label();
        templateNameTextBox = new TextBox();
        templateBodyLabel = new Label();
        templateBodyTextBox = new TextBox();
        placeholdersLabel = new Label();
        placeholderChipsPanel = new FlowLayoutPanel();
        templateStatusCaptionLabel = new Label();
        templateStatusLabel = new Label();
        submitTemplateButton = new Button();
        addStepButton = new Button();
        addNewPromptLabel = new Label();
        startAddNewButton = new Button();
        skipAddNewButton = new Button();
        newFilingCodeLabel = new Label();
        newFilingCodeTextBox = new TextBox();
        newFilingNameLabel = new Label();
        newFilingNameTextBox = new TextBox();
        newFilingDescriptionLabel = new Label();
        newFilingDescriptionTextBox = new TextBox();
        newFrequencyLabel = new Label();
        newFrequencyCombo = new ComboBox();
        newMonthLabel = new Label();
        newMonthCombo = new ComboBox();
        newDayLabel = new Label();
        newDayOfMonthNumeric = new NumericUpDown();
        newFilingActiveCheckBox = new CheckBox();
        newWorkflowNameLabel = new Label();
        newWorkflowNameTextBox = new TextBox();
        newWorkflowDescriptionLabel = new Label();
        newWorkflowDescriptionTextBox = new TextBox();
        newWorkflowActiveCheckBox = new CheckBox();
        documentsHelpLabel = new Label();
        documentsRootTextBox = new TextBox();
        browseDocumentsButton = new Button();
        keywordsHelpLabel = new Label();
        keywordsTextBox = new TextBox();
        completeHelpLabel = new Label();
        backButton = new Button();
        nextButton = new Button();
        finishButton = new Button();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();

        dayOfMonthNumeric.BeginInit();
        stepOffsetNumeric.BeginInit();
        newDayOfMonthNumeric.BeginInit();
        SuspendLayout();

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        Name = "CaSetupView";
        Size = new Size(820, 640);

        titleLabel.Text = "CA Setup";
        titleLabel.Font = new Font("Segoe UI Semibold", 16F);
        titleLabel.Location = new Point(24, 16);
        titleLabel.AutoSize = true;

        progressLabel.Location = new Point(24, 52);
        progressLabel.AutoSize = true;
        progressLabel.UseMnemonic = false;
        progressLabel.ForeColor = Color.FromArgb(80, 80, 80);

        ConfigureContentPanel(introPanel);
        introLabel.Dock = DockStyle.Fill;
        introLabel.TextAlign = ContentAlignment.TopLeft;
        introPanel.Controls.Add(introLabel);

        ConfigureContentPanel(filingPanel);
        var filingTop = 12;
        filingTop = PlaceField(filingPanel, filingCodeLabel, "Code", filingCodeTextBox, filingTop, true);
        filingTop = PlaceField(filingPanel, filingNameLabel, "Name", filingNameTextBox, filingTop, false);
        filingTop = PlaceMultiline(filingPanel, filingDescriptionLabel, "Description", filingDescriptionTextBox, filingTop, 72);
        filingTop = PlaceCombo(filingPanel, frequencyLabel, "Frequency", frequencyCombo, filingTop);
        filingTop = PlaceCombo(filingPanel, monthLabel, "Month", monthCombo, filingTop);
        filingTop = PlaceNumeric(filingPanel, dayLabel, "Day of month", dayOfMonthNumeric, filingTop, 1, 31);
        filingActiveCheckBox.Text = "Filing type is active";
        filingActiveCheckBox.Location = new Point(12, filingTop);
        filingActiveCheckBox.AutoSize = true;
        filingPanel.Controls.Add(filingActiveCheckBox);

        ConfigureContentPanel(workflowPanel);
        var workflowTop = 12;
        workflowTop = PlaceField(workflowPanel, workflowNameLabel, "Workflow", workflowNameTextBox, workflowTop, true);
        workflowTop = PlaceMultiline(workflowPanel, workflowDescriptionLabel, "Description", workflowDescriptionTextBox, workflowTop, 72);
        workflowActiveCheckBox.Text = "Workflow is active (deactivate to skip reminder steps)";
        workflowActiveCheckBox.Location = new Point(12, workflowTop);
        workflowActiveCheckBox.AutoSize = true;
        workflowPanel.Controls.Add(workflowActiveCheckBox);

        ConfigureContentPanel(stepPanel);
        var stepTop = 12;
        stepTop = PlaceField(stepPanel, stepNameLabel, "Step name", stepNameTextBox, stepTop, false);
        stepTop = PlaceNumeric(stepPanel, stepOffsetLabel, "Offset days", stepOffsetNumeric, stepTop, -365, 365);
        stepActiveCheckBox.Text = "Step is active";
        stepActiveCheckBox.Location = new Point(12, stepTop);
        stepActiveCheckBox.AutoSize = true;
        stepPanel.Controls.Add(stepActiveCheckBox);
        stepTop += 36;
        stepTop = PlaceField(stepPanel, templateCodeLabel, "Template code", templateCodeTextBox, stepTop, false);
        stepTop = PlaceField(stepPanel, templateNameLabel, "Template name", templateNameTextBox, stepTop, false);
        stepTop = PlaceMultiline(stepPanel, templateBodyLabel, "Message body", templateBodyTextBox, stepTop, 96);
        placeholdersLabel.Text = "Placeholders (click to insert)";
        placeholdersLabel.ForeColor = SystemColors.GrayText;
        placeholdersLabel.Location = new Point(12, stepTop);
        placeholdersLabel.AutoSize = true;
        stepTop += 24;
        placeholderChipsPanel.Location = new Point(12, stepTop);
        placeholderChipsPanel.Size = new Size(700, 56);
        placeholderChipsPanel.WrapContents = true;
        placeholderChipsPanel.AutoScroll = true;
        stepTop += 64;
        templateStatusCaptionLabel.Text = "Approval status:";
        templateStatusCaptionLabel.Location = new Point(12, stepTop);
        templateStatusCaptionLabel.AutoSize = true;
        templateStatusLabel.Location = new Point(120, stepTop);
        templateStatusLabel.AutoSize = true;
        stepTop += 32;
        addStepButton.Text = "Add another step";
        addStepButton.Location = new Point(12, stepTop);
        addStepButton.Size = new Size(140, 32);
        stepPanel.AutoScroll = true;
        stepPanel.Controls.Add(placeholdersLabel);
        stepPanel.Controls.Add(placeholderChipsPanel);
        stepPanel.Controls.Add(templateStatusCaptionLabel);
        stepPanel.Controls.Add(templateStatusLabel);
        stepPanel.Controls.Add(addStepButton);

        submitTemplateButton.Text = "Submit to WhatsApp";
        submitTemplateButton.Size = new Size(160, 36);
        submitTemplateButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        submitTemplateButton.Location = new Point(248, 580);
        submitTemplateButton.Visible = false;

        ConfigureContentPanel(addNewPromptPanel);
        addNewPromptLabel.Text = "You have reviewed the built-in filing types. Optionally add a custom filing type with its own workflow and WhatsApp templates.";
        addNewPromptLabel.Dock = DockStyle.Top;
        addNewPromptLabel.Height = 80;
        startAddNewButton.Text = "Add new filing type";
        startAddNewButton.Location = new Point(12, 100);
        startAddNewButton.Size = new Size(180, 36);
        skipAddNewButton.Text = "Skip — continue to settings";
        skipAddNewButton.Location = new Point(206, 100);
        skipAddNewButton.Size = new Size(200, 36);
        addNewPromptPanel.Controls.Add(skipAddNewButton);
        addNewPromptPanel.Controls.Add(startAddNewButton);
        addNewPromptPanel.Controls.Add(addNewPromptLabel);

        ConfigureContentPanel(addNewFilingPanel);
        var newFilingTop = 12;
        newFilingTop = PlaceField(addNewFilingPanel, newFilingCodeLabel, "Code", newFilingCodeTextBox, newFilingTop, false);
        newFilingTop = PlaceField(addNewFilingPanel, newFilingNameLabel, "Name", newFilingNameTextBox, newFilingTop, false);
        newFilingTop = PlaceMultiline(addNewFilingPanel, newFilingDescriptionLabel, "Description", newFilingDescriptionTextBox, newFilingTop, 72);
        newFilingTop = PlaceCombo(addNewFilingPanel, newFrequencyLabel, "Frequency", newFrequencyCombo, newFilingTop);
        newFilingTop = PlaceCombo(addNewFilingPanel, newMonthLabel, "Month", newMonthCombo, newFilingTop);
        newFilingTop = PlaceNumeric(addNewFilingPanel, newDayLabel, "Day of month", newDayOfMonthNumeric, newFilingTop, 1, 31);
        newFilingActiveCheckBox.Text = "Filing type is active";
        newFilingActiveCheckBox.Location = new Point(12, newFilingTop);
        newFilingActiveCheckBox.AutoSize = true;
        newFilingTop += 36;
        newFilingTop = PlaceField(addNewFilingPanel, newWorkflowNameLabel, "Workflow name", newWorkflowNameTextBox, newFilingTop, false);
        newFilingTop = PlaceMultiline(addNewFilingPanel, newWorkflowDescriptionLabel, "Workflow description", newWorkflowDescriptionTextBox, newFilingTop, 60);
        newWorkflowActiveCheckBox.Text = "Workflow is active";
        newWorkflowActiveCheckBox.Location = new Point(12, newFilingTop);
        newWorkflowActiveCheckBox.AutoSize = true;
        addNewFilingPanel.Controls.Add(newFilingActiveCheckBox);
        addNewFilingPanel.Controls.Add(newWorkflowActiveCheckBox);
        addNewFilingPanel.AutoScroll = true;

        ConfigureContentPanel(documentsPanel);
        documentsHelpLabel.Text = "Choose the root folder where inbound client documents will be stored.";
        documentsHelpLabel.Location = new Point(12, 12);
        documentsHelpLabel.AutoSize = true;
        documentsRootTextBox.Location = new Point(12, 48);
        documentsRootTextBox.Size = new Size(520, 27);
        browseDocumentsButton.Text = "Browse…";
        browseDocumentsButton.Location = new Point(548, 46);
        browseDocumentsButton.Size = new Size(100, 30);
        documentsPanel.Controls.Add(documentsHelpLabel);
        documentsPanel.Controls.Add(documentsRootTextBox);
        documentsPanel.Controls.Add(browseDocumentsButton);

        ConfigureContentPanel(keywordsPanel);
        keywordsHelpLabel.Text = "Clients can reply with any of these keywords (comma-separated) to mark documents submitted. Defaults: SUBMITTED, DONE.";
        keywordsHelpLabel.Location = new Point(12, 12);
        keywordsHelpLabel.Size = new Size(640, 48);
        keywordsTextBox.Location = new Point(12, 72);
        keywordsTextBox.Size = new Size(640, 27);
        keywordsPanel.Controls.Add(keywordsHelpLabel);
        keywordsPanel.Controls.Add(keywordsTextBox);

        ConfigureContentPanel(completePanel);
        completeHelpLabel.Text = "CA setup is complete. Change filing types and reminder steps here anytime. Open Templates for one-time WhatsApp messages.";
        completeHelpLabel.Dock = DockStyle.Fill;
        completePanel.Controls.Add(completeHelpLabel);

        backButton.Text = "Back";
        backButton.Size = new Size(100, 36);
        backButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        backButton.Location = new Point(24, 580);

        nextButton.Text = "Next";
        nextButton.Size = new Size(100, 36);
        nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        nextButton.Location = new Point(136, 580);

        finishButton.Text = "Finish";
        finishButton.Size = new Size(100, 36);
        finishButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        finishButton.Location = new Point(136, 580);
        finishButton.Visible = false;

        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        errorLabel.Location = new Point(24, 520);
        errorLabel.Size = new Size(760, 24);

        statusLabel.ForeColor = Color.FromArgb(0, 100, 60);
        statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        statusLabel.Location = new Point(24, 544);
        statusLabel.Size = new Size(760, 24);

        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        busyProgressBar.Location = new Point(250, 588);
        busyProgressBar.Size = new Size(320, 20);
        busyProgressBar.Visible = false;

        Controls.Add(titleLabel);
        Controls.Add(progressLabel);
        Controls.Add(introPanel);
        Controls.Add(filingPanel);
        Controls.Add(workflowPanel);
        Controls.Add(stepPanel);
        Controls.Add(addNewPromptPanel);
        Controls.Add(addNewFilingPanel);
        Controls.Add(documentsPanel);
        Controls.Add(keywordsPanel);
        Controls.Add(completePanel);
        Controls.Add(errorLabel);
        Controls.Add(statusLabel);
        Controls.Add(busyProgressBar);
        Controls.Add(backButton);
        Controls.Add(nextButton);
        Controls.Add(submitTemplateButton);
        Controls.Add(finishButton);

        dayOfMonthNumeric.EndInit();
        stepOffsetNumeric.EndInit();
        newDayOfMonthNumeric.EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Gives each step panel the same bounds below the progress label and hides it until
    /// ApplyStepVisibility shows it.
    /// </summary>
    private static void ConfigureContentPanel(Panel panel)
    {
        panel.Location = new Point(24, 84);
        panel.Size = new Size(760, 420);
        panel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        panel.Visible = false;
    }

    /// <summary>
    /// Puts the caption at top and the box 20 pixels below it, then returns the next top: 12 gives
    /// 68.
    /// </summary>
    private static int PlaceField(Panel panel, Label label, string caption, TextBox textBox, int top, bool readOnly = false)
    {
        label.Text = caption;
        label.Location = new Point(12, top);
        label.AutoSize = true;
        textBox.Location = new Point(12, top + 20);
        textBox.Size = new Size(640, 27);
        textBox.ReadOnly = readOnly;
        panel.Controls.Add(label);
        panel.Controls.Add(textBox);
        return top + 56;
    }

    /// <summary>
    /// The next top accounts for the box height plus spacing; from 68 with height 72 it returns 68
    /// + 20 + 72 + 16 = 176.
    /// </summary>
    private static int PlaceMultiline(Panel panel, Label label, string caption, TextBox textBox, int top, int height = 72)
    {
        label.Text = caption;
        label.Location = new Point(12, top);
        label.AutoSize = true;
        textBox.Location = new Point(12, top + 20);
        textBox.Size = new Size(640, height);
        textBox.Multiline = true;
        textBox.ScrollBars = ScrollBars.Vertical;
        panel.Controls.Add(label);
        panel.Controls.Add(textBox);
        return top + 20 + height + 16;
    }

    private static int PlaceCombo(Panel panel, Label label, string caption, ComboBox combo, int top)
    {
        label.Text = caption;
        label.Location = new Point(12, top);
        label.AutoSize = true;
        combo.Location = new Point(12, top + 20);
        combo.Size = new Size(240, 27);
        // DropDownList stops typed text, so SelectedItem is always one of the list items the
        // selection handlers expect.
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        panel.Controls.Add(label);
        panel.Controls.Add(combo);
        return top + 56;
    }

    private static int PlaceNumeric(Panel panel, Label label, string caption, NumericUpDown numeric, int top, int min, int max)
    {
        label.Text = caption;
        label.Location = new Point(12, top);
        label.AutoSize = true;
        // These limits are the same ranges that OnViewModelPropertyChanged clamps to before
        // writing Value.
        numeric.Minimum = min;
        numeric.Maximum = max;
        numeric.Location = new Point(12, top + 20);
        numeric.Size = new Size(120, 27);
        panel.Controls.Add(label);
        panel.Controls.Add(numeric);
        return top + 56;
    }

    /// <summary>
    /// Record equality compares Value and Label. Label is the combo's DisplayMember and Value its
    /// ValueMember.
    /// </summary>
    private sealed record MonthItem(int Value, string Label);
}
