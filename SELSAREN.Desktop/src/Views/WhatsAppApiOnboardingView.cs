/*
 * A WinForms control that drives a step-by-step WhatsApp Cloud API setup through a view model:
 * connect, choose a mode, import a sample file, get a template approved, then get started. Text
 * boxes are two-way bound to view model properties, while radio buttons, labels, panels and button
 * states are pushed from the view model by the Sync, Apply and Update helpers. Each button click
 * awaits a view model command and then re-runs the helpers that command may have affected.
 * PropertyChanged and CanExecuteChanged events from the view model trigger the same helpers, so
 * the view stays current when state changes outside a click.
 */
using System.ComponentModel;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.WhatsApp;

namespace SELSAREN.Desktop.Views;

public partial class WhatsAppApiOnboardingView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly WhatsAppApiOnboardingViewModel _viewModel;
    /// <summary>
    /// True while the view itself writes the radio Checked values, so the CheckedChanged handlers
    /// do not echo that change back into the view model.
    /// </summary>
    private bool _suppressModeEvents;

    /// <summary>
    /// InitializeComponent must run before WireViewModel, because the wiring binds and subscribes
    /// to the controls it creates.
    /// </summary>
    public WhatsAppApiOnboardingView(WhatsAppApiOnboardingViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// The Next and Get started buttons share one position and swap visibility, so the default
    /// action follows whichever of them the current step shows.
    /// </summary>
    public System.Windows.Forms.IButtonControl? DefaultAction =>
        _viewModel.IsGetStartedStep ? getStartedButton : nextButton;

    /// <summary>
    /// The initialization task is started but not awaited, so navigation returns at once and the
    /// controls are filled in when loading completes.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _ = InitializeAsync();

    private async Task InitializeAsync()
    {
        await _viewModel.InitializeAsync();
        // The control can be disposed while the view model loads, for example when the user
        // navigates away; stop before touching any controls.
        if (IsDisposed) return;

        ApplyStepVisibility();
        SyncModeRadios();
        SyncConnectFields();
        // Clearing DataSource first forces the list box to rebind even when FileHeaders is the
        // same list instance as before.
        headersListBox.DataSource = null;
        headersListBox.DataSource = _viewModel.FileHeaders;
        SyncTemplateFields();
        UpdateCommandButtons();
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes every keystroke into the view model, so command CanExecute
        // checks see the current text without waiting for focus to leave the box.
        phoneTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.WhatsAppPhoneNumberId), false, DataSourceUpdateMode.OnPropertyChanged);
        wabaTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.WhatsAppWabaId), false, DataSourceUpdateMode.OnPropertyChanged);
        tokenTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.WhatsAppAccessToken), false, DataSourceUpdateMode.OnPropertyChanged);
        templateNameTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.TemplateName), false, DataSourceUpdateMode.OnPropertyChanged);
        templateCodeTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.TemplateCode), false, DataSourceUpdateMode.OnPropertyChanged);
        templateLanguageTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.TemplateLanguage), false, DataSourceUpdateMode.OnPropertyChanged);
        templateBodyTextBox.DataBindings.Add("Text", _viewModel, nameof(WhatsAppApiOnboardingViewModel.TemplateBody), false, DataSourceUpdateMode.OnPropertyChanged);

        // Set the initial radio state with the guard on, so these assignments do not raise a mode
        // change.
        _suppressModeEvents = true;
        adHocModeRadio.Checked = _viewModel.SelectedMessagingMode == WhatsAppApiMessagingMode.AdHoc;
        workflowModeRadio.Checked = _viewModel.SelectedMessagingMode == WhatsAppApiMessagingMode.Workflow;
        _suppressModeEvents = false;

        adHocModeRadio.CheckedChanged += (_, _) =>
        {
            // Switching radios raises CheckedChanged on both buttons; the Checked test ignores the
            // one being cleared, so only the newly selected mode is written.
            if (_suppressModeEvents || !adHocModeRadio.Checked) return;
            _viewModel.SelectedMessagingMode = WhatsAppApiMessagingMode.AdHoc;
        };
        workflowModeRadio.CheckedChanged += (_, _) =>
        {
            if (_suppressModeEvents || !workflowModeRadio.Checked) return;
            _viewModel.SelectedMessagingMode = WhatsAppApiMessagingMode.Workflow;
        };

        // The hosting form is passed as the command parameter; FindForm returns null if the
        // control is not yet on a form.
        connectMetaButton.Click += async (_, _) => await _viewModel.ConnectWithMetaCommand.ExecuteAsync(FindForm());
        testConnectionButton.Click += async (_, _) => await _viewModel.TestConnectionCommand.ExecuteAsync(null);
        browseButton.Click += async (_, _) => await BrowseForFileAsync();

        backButton.Click += (_, _) =>
        {
            _viewModel.GoBackCommand.Execute(null);
            ApplyStepVisibility();
            UpdateCommandButtons();
        };

        nextButton.Click += async (_, _) =>
        {
            // After GoNext the step may have loaded stored settings or a file, so the connection
            // status, file name and header list are all re-read. For example, a FilePath of
            // C:\data\sample.xlsx shows as sample.xlsx, and a blank path shows "No file selected".
            await _viewModel.GoNextCommand.ExecuteAsync(null);
            ApplyStepVisibility();
            SyncConnectFields();
            headersListBox.DataSource = null;
            headersListBox.DataSource = _viewModel.FileHeaders;
            SyncTemplateFields();
            connectionStatusLabel.Text = _viewModel.ConnectionStatus;
            filePathLabel.Text = string.IsNullOrWhiteSpace(_viewModel.FilePath) ? "No file selected" : Path.GetFileName(_viewModel.FilePath);
            UpdateCommandButtons();
        };

        getStartedButton.Click += async (_, _) => await _viewModel.GetStartedCommand.ExecuteAsync(null);

        saveTemplateButton.Click += async (_, _) =>
        {
            await _viewModel.SaveTemplateCommand.ExecuteAsync(null);
            SyncTemplateFields();
            UpdateCommandButtons();
        };

        submitTemplateButton.Click += async (_, _) =>
        {
            await _viewModel.SubmitTemplateCommand.ExecuteAsync(null);
            SyncTemplateFields();
            ApplyStepVisibility();
            UpdateCommandButtons();
            // When the view model flags the template code after a submit, the code box is focused
            // with its text selected so the user can retype it directly.
            if (_viewModel.ShouldFocusCode)
            {
                templateCodeTextBox.Focus();
                templateCodeTextBox.SelectAll();
            }
        };

        refreshTemplateButton.Click += async (_, _) =>
        {
            await _viewModel.RefreshTemplateStatusCommand.ExecuteAsync(null);
            SyncTemplateFields();
            ApplyStepVisibility();
            UpdateCommandButtons();
        };

        // The chips are rebuilt whenever the placeholder list changes, whether the view or the
        // view model changed it.
        _viewModel.PlaceholderNames.CollectionChanged += (_, _) => RebuildPlaceholderChips();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.GoNextCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.GoBackCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.GetStartedCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.SaveTemplateCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.SubmitTemplateCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();

        // The error and status labels follow the view model's message text and its matching Has
        // flag, each named so the helper can react to those properties.
        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(WhatsAppApiOnboardingViewModel.ErrorMessage),
            nameof(WhatsAppApiOnboardingViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(
            statusLabel,
            _viewModel,
            () => _viewModel.StatusMessage,
            () => _viewModel.HasStatusMessage,
            nameof(WhatsAppApiOnboardingViewModel.StatusMessage),
            nameof(WhatsAppApiOnboardingViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(WhatsAppApiOnboardingViewModel.IsBusy));
        // The workflow radio is shown only while the view model reports workflow mode as
        // available.
        WinFormsViewBinding.BindVisible(workflowModeRadio, _viewModel, () => _viewModel.IsWorkflowModeAvailable, nameof(WhatsAppApiOnboardingViewModel.IsWorkflowModeAvailable));
    }

    /// <summary>
    /// Sorts view model changes by property name and refreshes only the parts of the view that
    /// depend on that property.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WhatsAppApiOnboardingViewModel.CurrentStep))
        {
            ApplyStepVisibility();
            SyncTemplateFields();
            UpdateCommandButtons();
        }
        else if (e.PropertyName == nameof(WhatsAppApiOnboardingViewModel.ConnectionStatus))
        {
            connectionStatusLabel.Text = _viewModel.ConnectionStatus;
        }
        else if (e.PropertyName is nameof(WhatsAppApiOnboardingViewModel.TemplateStatus) or nameof(WhatsAppApiOnboardingViewModel.IsTemplateApproved) or nameof(WhatsAppApiOnboardingViewModel.IsTemplateSubmitted))
        {
            SyncTemplateFields();
            UpdateCommandButtons();
        }
        else if (e.PropertyName == nameof(WhatsAppApiOnboardingViewModel.SelectedMessagingMode))
        {
            // The mode changes the total step count in the step label and the help text on the
            // last panel, so both the chips and the step visibility are refreshed.
            SyncModeRadios();
            RebuildPlaceholderChips();
            ApplyStepVisibility();
        }
    }

    private async Task BrowseForFileAsync()
    {
        // The dialog is disposed when the method ends; cancelling it returns without changing the
        // file, the label or the headers.
        using var dialog = new OpenFileDialog
        {
            Filter = "Spreadsheets (*.xlsx;*.csv)|*.xlsx;*.csv|All files (*.*)|*.*",
            Title = "Select sample import file",
        };

        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK) return;

        await _viewModel.SetFilePathAsync(dialog.FileName);
        filePathLabel.Text = Path.GetFileName(dialog.FileName);
        headersListBox.DataSource = null;
        headersListBox.DataSource = _viewModel.FileHeaders;
        SyncTemplateFields();
    }

    /// <summary>
    /// Each panel is visible only while its matching step flag on the view model is true.
    /// </summary>
    private void ApplyStepVisibility()
    {
        connectPanel.Visible = _viewModel.IsConnectStep;
        chooseModePanel.Visible = _viewModel.IsChooseModeStep;
        importPanel.Visible = _viewModel.IsImportDataStep;
        templatePanel.Visible = _viewModel.IsTemplateStep;
        getStartedPanel.Visible = _viewModel.IsGetStartedStep;

        // The workflow path has three steps (Connect, Choose mode, Get started) and the ad hoc
        // path has five. For example, GetStarted in Workflow mode shows "Step 3 of 3", and in
        // AdHoc mode "Step 5 of 5". The ImportData and Template labels always say "of 5", and an
        // unlisted step keeps the current text.
        var workflow = _viewModel.SelectedMessagingMode == WhatsAppApiMessagingMode.Workflow;
        stepLabel.Text = _viewModel.CurrentStep switch
        {
            WhatsAppApiOnboardingStep.Connect => workflow ? "Step 1 of 3 — Connect" : "Step 1 of 5 — Connect",
            WhatsAppApiOnboardingStep.ChooseMode => workflow ? "Step 2 of 3 — Choose mode" : "Step 2 of 5 — Choose mode",
            WhatsAppApiOnboardingStep.ImportData => "Step 3 of 5 — Import data",
            WhatsAppApiOnboardingStep.Template => "Step 4 of 5 — Template approval",
            WhatsAppApiOnboardingStep.GetStarted => workflow ? "Step 3 of 3 — Get started" : "Step 5 of 5 — Get started",
            _ => stepLabel.Text,
        };
        getStartedHelpLabel.Text = workflow
            ? "WhatsApp is connected. Click Get started to open the app."
            : "Your WhatsApp template is approved. Click Get started to open the app.";
    }

    /// <summary>
    /// Enabled states come from each command's CanExecute, except Refresh, which is enabled
    /// whenever the view model is not busy. DefaultActionBinder runs last, after the buttons'
    /// Visible and Enabled values are set for the current step.
    /// </summary>
    private void UpdateCommandButtons()
    {
        backButton.Enabled = _viewModel.GoBackCommand.CanExecute(null);
        nextButton.Visible = !_viewModel.IsGetStartedStep;
        nextButton.Enabled = _viewModel.GoNextCommand.CanExecute(null);
        getStartedButton.Visible = _viewModel.IsGetStartedStep;
        getStartedButton.Enabled = _viewModel.GetStartedCommand.CanExecute(null);
        saveTemplateButton.Enabled = _viewModel.SaveTemplateCommand.CanExecute(null);
        submitTemplateButton.Enabled = _viewModel.SubmitTemplateCommand.CanExecute(null);
        refreshTemplateButton.Enabled = !_viewModel.IsBusy;
        DefaultActionBinder.Apply(this);
    }

    /// <summary>
    /// The category and channel come from the view model, and this label shows them as locked.
    /// </summary>
    private void SyncTemplateFields()
    {
        templateStatusLabel.Text = $"Status: {_viewModel.TemplateStatus}";
        templateCategoryChannelLabel.Text = $"Category: {_viewModel.TemplateCategory}  ·  Channel: {_viewModel.TemplateChannel}  (locked)";
        RebuildPlaceholderChips();
    }

    /// <summary>
    /// The chip panel is emptied and refilled with one button per placeholder name, in list order.
    /// Layout is suspended until the panel is refilled. For example, the name CustomerName gives a
    /// chip labelled {{CustomerName}} that inserts that same token.
    /// </summary>
    private void RebuildPlaceholderChips()
    {
        placeholderChipsPanel.SuspendLayout();
        placeholderChipsPanel.Controls.Clear();

        foreach (var name in _viewModel.PlaceholderNames)
        {
            var chip = new Button
            {
                Text = "{{" + name + "}}",
                AutoSize = true,
                Margin = new Padding(0, 0, 8, 6),
                Tag = name,
            };
            chip.Click += (_, _) => InsertPlaceholder(name);
            placeholderChipsPanel.Controls.Add(chip);
        }

        placeholderChipsPanel.ResumeLayout();
    }

    /// <summary>
    /// Inserts the token at the caret position; selected text is not replaced. A caret outside the
    /// text is moved to the end. For example, with "Hi " and the caret at 3, inserting Name gives
    /// "Hi {{Name}}" with the caret at 11. Assigning Text resets the caret, so it is restored
    /// afterwards, and TemplateBody is also assigned directly so the view model holds the new body.
    /// </summary>
    private void InsertPlaceholder(string name)
    {
        var token = "{{" + name + "}}";
        var start = templateBodyTextBox.SelectionStart;
        var text = templateBodyTextBox.Text ?? string.Empty;
        if (start < 0 || start > text.Length) start = text.Length;

        templateBodyTextBox.Text = text.Insert(start, token);
        templateBodyTextBox.SelectionStart = start + token.Length;
        templateBodyTextBox.Focus();
        _viewModel.TemplateBody = templateBodyTextBox.Text;
    }

    private void SyncModeRadios()
    {
        // Same guarded update as in WireViewModel, used when the view model changes the mode
        // itself.
        _suppressModeEvents = true;
        adHocModeRadio.Checked = _viewModel.SelectedMessagingMode == WhatsAppApiMessagingMode.AdHoc;
        workflowModeRadio.Checked = _viewModel.SelectedMessagingMode == WhatsAppApiMessagingMode.Workflow;
        _suppressModeEvents = false;
    }

    private void SyncConnectFields()
    {
        connectionStatusLabel.Text = _viewModel.ConnectionStatus;
    }
}
