/*
 * Hosts a three-phase wizard whose state lives entirely in the injected view model: the filing
 * panel, the steps panel and the completion panel. The constructor builds the controls, binds each
 * input two-way to a view-model property, and forwards button clicks to view-model commands.
 * OnNavigatedTo calls Initialize on the view model and then refreshes combos, panels and buttons
 * directly. After that, PropertyChanged notifications keep panel visibility, button states and the
 * default action in step with the current phase.
 */
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public partial class NewFilingTypeWizardView : UserControl, INavigationAware, IDefaultActionView
{
    /// <summary>
    /// The only state the view reads or writes; every binding, click handler and refresh method
    /// goes through it.
    /// </summary>
    private readonly NewFilingTypeWizardViewModel _viewModel;

    public NewFilingTypeWizardView(NewFilingTypeWizardViewModel viewModel)
    {
        _viewModel = viewModel;
        // This must run before WireViewModel, because the bindings attach to the controls it
        // creates, and those fields are null until then.
        InitializeComponent();
        WireViewModel();
        // Tab order is applied last, once every control has been added to its panel.
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    /// <summary>
    /// The designer places Next and Finish at the same spot, and only one of them is visible per
    /// phase, so Enter targets whichever one is showing.
    /// </summary>
    public IButtonControl? DefaultAction => _viewModel.IsCompleteStep ? finishButton : nextButton;

    public void OnNavigatedTo(object? parameter)
    {
        // After Initialize, the view refreshes combos, panels and buttons explicitly rather than
        // relying on change events to arrive for each property.
        _viewModel.Initialize();
        SyncCombos();
        ApplyPhaseVisibility();
        UpdateCommandButtons();
    }

    /// <summary>
    /// Gives the month combo the Label and Value properties that DisplayMember and ValueMember
    /// name.
    /// </summary>
    private sealed record MonthOption(int Value, string Label);

    private void WireViewModel()
    {
        progressLabel.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.ProgressText), false, DataSourceUpdateMode.OnPropertyChanged);
        codeTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.FilingCode), false, DataSourceUpdateMode.OnPropertyChanged);
        nameTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.FilingName), false, DataSourceUpdateMode.OnPropertyChanged);
        descriptionTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.FilingDescription), false, DataSourceUpdateMode.OnPropertyChanged);
        dayNumeric.DataBindings.Add("Value", _viewModel, nameof(NewFilingTypeWizardViewModel.DayOfMonth), false, DataSourceUpdateMode.OnPropertyChanged);
        filingActiveCheckBox.DataBindings.Add("Checked", _viewModel, nameof(NewFilingTypeWizardViewModel.FilingIsActive), false, DataSourceUpdateMode.OnPropertyChanged);
        workflowNameTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.WorkflowName), false, DataSourceUpdateMode.OnPropertyChanged);
        workflowDescriptionTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.WorkflowDescription), false, DataSourceUpdateMode.OnPropertyChanged);
        workflowActiveCheckBox.DataBindings.Add("Checked", _viewModel, nameof(NewFilingTypeWizardViewModel.WorkflowIsActive), false, DataSourceUpdateMode.OnPropertyChanged);
        stepNameTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.StepName), false, DataSourceUpdateMode.OnPropertyChanged);
        offsetNumeric.DataBindings.Add("Value", _viewModel, nameof(NewFilingTypeWizardViewModel.StepOffsetDays), false, DataSourceUpdateMode.OnPropertyChanged);
        stepActiveCheckBox.DataBindings.Add("Checked", _viewModel, nameof(NewFilingTypeWizardViewModel.StepIsActive), false, DataSourceUpdateMode.OnPropertyChanged);
        templateTextBox.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.TemplateContent), false, DataSourceUpdateMode.OnPropertyChanged);
        approvalLabel.DataBindings.Add("Text", _viewModel, nameof(NewFilingTypeWizardViewModel.TemplateApprovalStatus), false, DataSourceUpdateMode.OnPropertyChanged);

        // The list is assigned before the SelectedItem binding, so the bound frequency has an item
        // to match.
        frequencyCombo.DataSource = _viewModel.FrequencyOptions.ToList();
        frequencyCombo.DataBindings.Add("SelectedItem", _viewModel, nameof(NewFilingTypeWizardViewModel.PaymentFrequency), false, DataSourceUpdateMode.OnPropertyChanged);

        monthCombo.DisplayMember = nameof(MonthOption.Label);
        monthCombo.ValueMember = nameof(MonthOption.Value);
        monthCombo.DataSource = _viewModel.MonthOptions
            .Select(item => new MonthOption(item.Value, item.Label))
            .ToList();
        // This is the only binding here with formatting enabled, so Binding converts between the
        // combo's SelectedValue and DefaultMonth's type.
        monthCombo.DataBindings.Add("SelectedValue", _viewModel, nameof(NewFilingTypeWizardViewModel.DefaultMonth), true, DataSourceUpdateMode.OnPropertyChanged);

        // The async command is awaited inside the handler, so Click returns to the message loop
        // while the command runs.
        nextButton.Click += async (_, _) => await _viewModel.GoNextCommand.ExecuteAsync(null);
        backButton.Click += (_, _) => _viewModel.GoBackCommand.Execute(null);
        finishButton.Click += (_, _) => _viewModel.FinishCommand.Execute(null);
        cancelButton.Click += (_, _) => _viewModel.CancelCommand.Execute(null);
        submitTemplateButton.Click += async (_, _) => await _viewModel.SubmitTemplateCommand.ExecuteAsync(null);

        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            getMessage: () => _viewModel.ErrorMessage,
            hasMessage: () => _viewModel.HasErrorMessage,
            nameof(_viewModel.ErrorMessage),
            nameof(_viewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(
            statusLabel,
            _viewModel,
            getMessage: () => _viewModel.StatusMessage,
            hasMessage: () => _viewModel.HasStatusMessage,
            nameof(_viewModel.StatusMessage),
            nameof(_viewModel.HasStatusMessage));

        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(_viewModel.IsBusy));

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means everything changed, so it falls into this group. Any phase or
        // month-picker change redraws panels, buttons and the default action.
        if (e.PropertyName is null
            or nameof(_viewModel.IsFilingStep)
            or nameof(_viewModel.IsStepsStep)
            or nameof(_viewModel.IsCompleteStep)
            or nameof(_viewModel.ShowMonthPicker)
            or nameof(_viewModel.CurrentPhase))
        {
            ApplyPhaseVisibility();
            UpdateCommandButtons();
            DefaultActionBinder.Apply(this);
        }

        // These properties can change whether a command can run without changing the phase, so
        // only the button states are refreshed.
        if (e.PropertyName is nameof(_viewModel.GoNextCommand)
            or nameof(_viewModel.IsBusy)
            or nameof(_viewModel.IsTemplateSubmitted)
            or nameof(_viewModel.TemplateSubmitRequired)
            or nameof(_viewModel.TemplateContent))
        {
            UpdateCommandButtons();
        }
    }

    private void SyncCombos()
    {
        // The list is refilled only when the combo is empty; either way, the selection is then
        // forced to the view model's current frequency.
        if (frequencyCombo.Items.Count == 0)
        {
            frequencyCombo.DataSource = _viewModel.FrequencyOptions.ToList();
        }

        frequencyCombo.SelectedItem = _viewModel.PaymentFrequency;
    }

    /// <summary>
    /// The month label and combo are hidden together, and only the panel for the active phase stays
    /// visible.
    /// </summary>
    private void ApplyPhaseVisibility()
    {
        filingPanel.Visible = _viewModel.IsFilingStep;
        stepsPanel.Visible = _viewModel.IsStepsStep;
        completePanel.Visible = _viewModel.IsCompleteStep;
        monthLabel.Visible = _viewModel.ShowMonthPicker;
        monthCombo.Visible = _viewModel.ShowMonthPicker;
    }

    /// <summary>
    /// Enabled states come from each command's CanExecute. Next and Cancel are hidden on the
    /// completion phase, where Finish takes Next's place.
    /// </summary>
    private void UpdateCommandButtons()
    {
        nextButton.Visible = !_viewModel.IsCompleteStep;
        nextButton.Enabled = _viewModel.GoNextCommand.CanExecute(null);
        finishButton.Visible = _viewModel.IsCompleteStep;
        finishButton.Enabled = _viewModel.FinishCommand.CanExecute(null);
        backButton.Enabled = _viewModel.GoBackCommand.CanExecute(null);
        submitTemplateButton.Enabled = _viewModel.SubmitTemplateCommand.CanExecute(null);
        cancelButton.Visible = !_viewModel.IsCompleteStep;
    }
}
