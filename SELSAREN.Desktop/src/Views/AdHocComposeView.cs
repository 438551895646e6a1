/*
 * Drives a three-step one-time send wizard (file, message body, preview) over a view model that
 * holds all state and commands. Control events push user input into the view model, and the view
 * model's property, collection and command notifications come back through
 * OnViewModelPropertyChanged and the refresh methods, which copy values into the controls. Because
 * writing to a control raises its own change event, suppress flags and equality checks stop those
 * writes from being sent back as user edits. Navigation starts an async initialization, and the
 * view reapplies pickers, visibility and buttons once it completes.
 */
using System.Windows.Forms;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public partial class AdHocComposeView : UserControl, INavigationAware, IDefaultActionView
{
    /// <summary>
    /// Single source of truth for the wizard; the view only mirrors its properties and calls its
    /// commands.
    /// </summary>
    private readonly AdHocComposeViewModel _viewModel;
    /// <summary>
    /// Set once ConfigurePreviewGrid has built the columns, so it runs only once and
    /// ApplyIntroVisibility knows the named intro column exists.
    /// </summary>
    private bool _previewGridConfigured;
    /// <summary>
    /// Shared by both the channel and the template combo boxes: while their DataSource or
    /// SelectedIndex is being set in code, their SelectedIndexChanged handlers return without
    /// calling into the view model.
    /// </summary>
    private bool _suppressTemplateEvents;
    /// <summary>
    /// True only inside SyncEditorFields, so that copying the main message texts into the text
    /// boxes is not sent back through WireMainMessageBox.
    /// </summary>
    private bool _suppressMessageEvents;
    /// <summary>
    /// Guards mobileHeaderComboBox while RefreshMobileHeaderPicker rebinds it, so the rebuild does
    /// not overwrite SelectedMobileHeader.
    /// </summary>
    private bool _suppressMobileHeaderEvents;
    /// <summary>
    /// Whether the watch folder section is expanded. ApplyChannelUi resets it to AllowsAutoSend, so
    /// a user's collapse lasts only until the channel UI is reapplied.
    /// </summary>
    private bool _autoSendExpanded = true;

    public AdHocComposeView(AdHocComposeViewModel viewModel)
    {
        // Assigned before InitializeComponent and WireViewModel because the wiring reads view
        // model properties right away.
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Enter maps to Send on the preview step and to Next on the other steps, matching which of the
    /// two buttons UpdateCommandButtons makes visible.
    /// </summary>
    public IButtonControl? DefaultAction => _viewModel.IsPreviewStep ? sendButton : nextButton;

    public void OnNavigatedTo(object? parameter)
    {
        // Any parameter that is not an AdHocCopySeed becomes null, so the wizard starts without a
        // seed.
        var seed = parameter as AdHocCopySeed;
        // Fire-and-forget: navigation returns at once, and the controls are refreshed when the
        // async initialization finishes.
        _ = InitializeAsync(seed);
    }

    private async Task InitializeAsync(AdHocCopySeed? seed)
    {
        await _viewModel.InitializeAsync(seed);
        // The view may have been disposed while the view model was loading, for example after
        // navigating away, so no control is touched after that.
        if (IsDisposed)
        {
            return;
        }
        // The pickers are filled before the visibility and sync steps, since those read the
        // selected provider and template.
        RefreshTemplatePicker();
        RefreshChannelPicker();
        ApplyStepVisibility();
        ApplyIntroVisibility();
        ApplyChannelUi();
        UpdateCommandButtons();
        SyncEditorFields();
    }

    private void WireViewModel()
    {
        browseButton.Click += async (_, _) => await BrowseForFileAsync();
        folderBrowseButton.Click += (_, _) => BrowseForFolder();
        backButton.Click += (_, _) =>
        {
            // Back is synchronous, so the buttons can be refreshed right after it without
            // awaiting.
            _viewModel.GoBackCommand.Execute(null);
            UpdateCommandButtons();
        };
        nextButton.Click += async (_, _) =>
        {
            await _viewModel.GoNextCommand.ExecuteAsync(null);
            // GoNext may reload the template list, so the picker is rebuilt before the buttons are
            // refreshed.
            RefreshTemplatePicker();
            if (_viewModel.IsPreviewStep)
            {
                // Rebinds the grid to the current preview rows. OnViewModelPropertyChanged does
                // the same when IsPreviewStep changes, so both paths can run after one click.
                WinFormsViewBinding.ResetGridDataSource(previewGrid, _viewModel.PreviewRows);
            }
            UpdateCommandButtons();
        };
        sendButton.Click += async (_, _) =>
        {
            // Asks for confirmation with the valid row count, provider and batch name, so nothing
            // is queued without an explicit Yes.
            var result = MessageBox.Show(
                this,
                $"Queue {_viewModel.ValidPreviewCount} valid row(s) via {_viewModel.SelectedProvider} as '{_viewModel.BatchName}'?",
                "One-Time Send",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            await _viewModel.SendCommand.ExecuteAsync(null);
        };
        cancelButton.Click += (_, _) => _viewModel.CancelCommand.Execute(null);
        // Stopping the watch needs confirmation, while resuming below does not. The fields are
        // synced afterwards so the status text and the Stop and Resume buttons update.
        stopAutoSendButton.Click += async (_, _) =>
        {
            var result = MessageBox.Show(
                this,
                "Stop watching the folder? Already queued messages will still send.",
                "Stop Auto Send",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }
            await _viewModel.StopAutoSendCommand.ExecuteAsync(null);
            SyncEditorFields();
        };
        resumeAutoSendButton.Click += async (_, _) =>
        {
            await _viewModel.ResumeAutoSendCommand.ExecuteAsync(null);
            SyncEditorFields();
        };
        saveTemplateButton.Click += async (_, _) =>
        {
            // Builds a small modal name prompt in code. The using disposes the form and its child
            // controls when the handler ends.
            using var prompt = new Form { Text = "Save template", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(360, 110), MaximizeBox = false, MinimizeBox = false };
            var nameLabel = new Label { Text = "Template name", Location = new System.Drawing.Point(12, 12), AutoSize = true };
            var nameBox = new TextBox { Text = "One-Time Send", Location = new System.Drawing.Point(12, 36), Width = 330 };
            var okButton = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(186, 70), Width = 75 };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(267, 70), Width = 75 };
            prompt.Controls.AddRange([nameLabel, nameBox, okButton, cancelButton]);
            prompt.AcceptButton = okButton;
            prompt.CancelButton = cancelButton;
            // A blank or whitespace-only name is dropped without a message. The picker is rebuilt
            // only when the view model reports that the save succeeded.
            if (WinFormsUiThread.ShowDialog(prompt, this) == DialogResult.OK && !string.IsNullOrWhiteSpace(nameBox.Text))
            {
                if (await _viewModel.SaveAsTemplateAsync(nameBox.Text))
                {
                    RefreshTemplatePicker();
                }
            }
        };
        createApiTemplateButton.Click += async (_, _) =>
        {
            // Prompt for a new API template. The body starts from MainMessage1, or from a sample
            // containing a {{Name}} placeholder when MainMessage1 is blank.
            using var prompt = new Form { Text = "Create WhatsApp API template", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(480, 260), MaximizeBox = false, MinimizeBox = false };
            var nameLabel = new Label { Text = "Template name", Location = new System.Drawing.Point(12, 12), AutoSize = true };
            var nameBox = new TextBox { Text = "One-Time Send", Location = new System.Drawing.Point(12, 36), Width = 440 };
            var bodyLabel = new Label { Text = "Template body", Location = new System.Drawing.Point(12, 72), AutoSize = true };
            var bodyBox = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Location = new System.Drawing.Point(12, 96), Size = new System.Drawing.Size(440, 100), Text = string.IsNullOrWhiteSpace(_viewModel.MainMessage1) ? "Hello {{Name}}, this is a message from your business." : _viewModel.MainMessage1 };
            var okButton = new Button { Text = "Submit to WhatsApp", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(236, 214), Width = 130 };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(376, 214), Width = 75 };
            prompt.Controls.AddRange([nameLabel, nameBox, bodyLabel, bodyBox, okButton, cancelButton]);
            prompt.AcceptButton = okButton;
            prompt.CancelButton = cancelButton;
            if (WinFormsUiThread.ShowDialog(prompt, this) != DialogResult.OK)
            {
                return;
            }
            // Unlike the save prompt, the name is not checked here; any validation is left to
            // CreateAndSubmitApiTemplateAsync.
            if (await _viewModel.CreateAndSubmitApiTemplateAsync(nameBox.Text, bodyBox.Text))
            {
                RefreshTemplatePicker();
                SyncEditorFields();
                UpdateCommandButtons();
            }
        };
        refreshApiTemplateButton.Click += async (_, _) =>
        {
            // Controls are refreshed only when the view model reports a change, which avoids a
            // needless rebuild of the picker.
            if (await _viewModel.RefreshApiTemplateStatusAsync())
            {
                RefreshTemplatePicker();
                SyncEditorFields();
                UpdateCommandButtons();
            }
        };
        mobileHeaderComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressMobileHeaderEvents) return;
            // SelectedItem is null when nothing is selected, which clears SelectedMobileHeader.
            _viewModel.SelectedMobileHeader = mobileHeaderComboBox.SelectedItem as string;
            UpdateCommandButtons();
        };
        autoSendToggleButton.Click += (_, _) =>
        {
            _autoSendExpanded = !_autoSendExpanded;
            ApplyAutoSendSectionVisibility();
        };
        // If auto send is not allowed for the channel, a tick is reverted at once. Setting Checked
        // to false raises this handler again, but then it is already unchecked and simply returns.
        autoSendCheckBox.CheckedChanged += (_, _) =>
        {
            if (!_viewModel.AllowsAutoSend)
            {
                autoSendCheckBox.Checked = false;
                return;
            }
            _viewModel.AutoSendFromNextFile = autoSendCheckBox.Checked;
            // The folder controls follow the tick, so a folder can be chosen only while auto send
            // is checked.
            folderBrowseButton.Enabled = autoSendCheckBox.Checked;
            folderPathLabel.Enabled = autoSendCheckBox.Checked;
        };
        channelComboBox.SelectedIndexChanged += async (_, _) =>
        {
            if (_suppressTemplateEvents)
            {
                return;
            }

            // With no selection the label falls back to "WhatsAppDesktop" before the provider
            // change is requested.
            var label = channelComboBox.SelectedItem as string ?? "WhatsAppDesktop";
            await _viewModel.ChangeProviderAsync(label);
            // Changing the provider can change the templates, the API mode and the intro rules, so
            // every dependent section is reapplied in this order.
            RefreshTemplatePicker();
            ApplyChannelUi();
            ApplyIntroVisibility();
            SyncEditorFields();
            UpdateCommandButtons();
        };
        templateComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressTemplateEvents)
            {
                return;
            }

            // With no selection the label falls back to "(Custom body)". ApplySelectedTemplate
            // then updates the view model's messages, and SyncEditorFields copies them into the
            // text boxes.
            _viewModel.SelectedTemplateLabel = templateComboBox.SelectedItem as string ?? "(Custom body)";
            _viewModel.ApplySelectedTemplate();
            SyncEditorFields();
        };
        // Not guarded: SyncEditorFields writes this box only when its text differs, so the write
        // back repeats the value the view model already holds.
        batchNameTextBox.TextChanged += (_, _) => _viewModel.BatchName = batchNameTextBox.Text;
        introTextBox.TextChanged += (_, _) =>
        {
            // Intro text is passed on only while the intro message is enabled; otherwise typing
            // here leaves IntroContent unchanged.
            if (_viewModel.IsIntroMessageEnabled)
            {
                _viewModel.IntroContent = introTextBox.Text;
            }
        };
        sendImmediatelyCheckBox.CheckedChanged += (_, _) =>
        {
            _viewModel.SendImmediately = sendImmediatelyCheckBox.Checked;
            // The time picker and its label are active only when the send is not immediate.
            preferredSendTimePicker.Enabled = !sendImmediatelyCheckBox.Checked;
            preferredSendTimeLabel.Enabled = !sendImmediatelyCheckBox.Checked;
            preferredSendTimeHintLabel.Text = _viewModel.PreferredSendTimeHint;
        };
        preferredSendTimePicker.ValueChanged += (_, _) =>
        {
            // Only the time of day is kept. SyncEditorFields puts it back on today's date to show
            // it.
            _viewModel.PreferredSendTime = TimeOnly.FromDateTime(preferredSendTimePicker.Value);
        };
        WireMainMessageBox(mainMessage1TextBox, value => _viewModel.MainMessage1 = value);
        WireMainMessageBox(mainMessage2TextBox, value => _viewModel.MainMessage2 = value);
        WireMainMessageBox(mainMessage3TextBox, value => _viewModel.MainMessage3 = value);
        WireMainMessageBox(mainMessage4TextBox, value => _viewModel.MainMessage4 = value);
        WireMainMessageBox(mainMessage5TextBox, value => _viewModel.MainMessage5 = value);

        // Command availability can change without a related property notification, so each
        // CanExecuteChanged also refreshes the buttons.
        _viewModel.GoNextCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.GoBackCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.SendCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();

        // Columns must exist before any preview rows are bound, so this runs during wiring, ahead
        // of navigation.
        ConfigurePreviewGrid();
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage, nameof(AdHocComposeViewModel.ErrorMessage), nameof(AdHocComposeViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(statusLabel, _viewModel, () => _viewModel.StatusMessage, () => _viewModel.HasStatusMessage, nameof(AdHocComposeViewModel.StatusMessage), nameof(AdHocComposeViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(AdHocComposeViewModel.IsBusy));
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // The list can change after async work, and the control may be disposed by then, so each
        // handler checks IsDisposed first.
        _viewModel.TemplateLabels.CollectionChanged += (_, _) =>
        {
            if (!IsDisposed)
            {
                RefreshTemplatePicker();
            }
        };
        _viewModel.SpreadsheetHeaders.CollectionChanged += (_, _) =>
        {
            if (!IsDisposed)
            {
                RefreshMobileHeaderPicker();
                ApplyMobileHeaderVisibility();
                UpdateCommandButtons();
            }
        };
        // Shows step one and sets the initial button state before InitializeAsync has finished.
        ApplyStepVisibility();
        UpdateCommandButtons();
    }

    /// <summary>
    /// Routes each main message box to its own view model setter, skipping changes made while
    /// SyncEditorFields holds the suppress flag.
    /// </summary>
    private void WireMainMessageBox(TextBox textBox, Action<string> assign)
    {
        textBox.TextChanged += (_, _) =>
        {
            if (_suppressMessageEvents)
            {
                return;
            }

            assign(textBox.Text);
        };
    }

    /// <summary>
    /// Maps each view model property to the smallest refresh that depends on it. One property can
    /// start several refreshes; CurrentStep, for example, reapplies step visibility and the command
    /// buttons.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AdHocComposeViewModel.CurrentStep)
            or nameof(AdHocComposeViewModel.IsFileStep)
            or nameof(AdHocComposeViewModel.IsBodyStep)
            or nameof(AdHocComposeViewModel.IsPreviewStep)
            or nameof(AdHocComposeViewModel.IsIntroMessageEnabled)
            or nameof(AdHocComposeViewModel.IsWhatsAppApiChannel)
            or nameof(AdHocComposeViewModel.AllowsIntroAndVariants))
        {
            ApplyStepVisibility();
        }

        if (e.PropertyName is nameof(AdHocComposeViewModel.IsIntroMessageEnabled)
            or nameof(AdHocComposeViewModel.AllowsIntroAndVariants))
        {
            ApplyIntroVisibility();
        }

        if (e.PropertyName is nameof(AdHocComposeViewModel.IsWhatsAppApiChannel) or nameof(AdHocComposeViewModel.AllowsAutoSend) or nameof(AdHocComposeViewModel.SelectedProvider))
        {
            ApplyChannelUi();
        }

        if (e.PropertyName is nameof(AdHocComposeViewModel.FilePath)
            or nameof(AdHocComposeViewModel.BatchName)
            or nameof(AdHocComposeViewModel.MainMessage1)
            or nameof(AdHocComposeViewModel.MainMessage2)
            or nameof(AdHocComposeViewModel.MainMessage3)
            or nameof(AdHocComposeViewModel.MainMessage4)
            or nameof(AdHocComposeViewModel.MainMessage5)
            or nameof(AdHocComposeViewModel.IntroContent)
            or nameof(AdHocComposeViewModel.PlaceholderHint)
            or nameof(AdHocComposeViewModel.WatchFolderPath)
            or nameof(AdHocComposeViewModel.SendImmediately)
            or nameof(AdHocComposeViewModel.PreviewSummary)
            or nameof(AdHocComposeViewModel.AllowsAutoSend)
            or nameof(AdHocComposeViewModel.AutoSendFromNextFile)
            or nameof(AdHocComposeViewModel.SelectedMobileHeader)
            or nameof(AdHocComposeViewModel.AutoSendCurrentlyEnabled)
            or nameof(AdHocComposeViewModel.PendingApiTemplateStatus)
            or nameof(AdHocComposeViewModel.SelectedProvider)
            or nameof(AdHocComposeViewModel.MobileColumnHint)
            or nameof(AdHocComposeViewModel.ShowMobileColumnMapping)
            or nameof(AdHocComposeViewModel.ShowApiTemplateCreate)
            or nameof(AdHocComposeViewModel.PreferredSendTimeHint)
            or nameof(AdHocComposeViewModel.PreferredSendTime))
        {
            SyncEditorFields();
        }

        if (e.PropertyName is nameof(AdHocComposeViewModel.IsBusy) or nameof(AdHocComposeViewModel.CurrentStep) or nameof(AdHocComposeViewModel.HasFilePath)
            or nameof(AdHocComposeViewModel.HasSelectedMobileHeader) or nameof(AdHocComposeViewModel.SelectedMobileHeader) or nameof(AdHocComposeViewModel.IsWhatsAppApiChannel)
            or nameof(AdHocComposeViewModel.MainMessage1) or nameof(AdHocComposeViewModel.MainMessage2) or nameof(AdHocComposeViewModel.MainMessage3) or nameof(AdHocComposeViewModel.MainMessage4) or nameof(AdHocComposeViewModel.MainMessage5)
            or nameof(AdHocComposeViewModel.SelectedTemplateId))
        {
            UpdateCommandButtons();
        }

        // The grid is rebound only when entering the preview step, not when leaving it.
        if (e.PropertyName == nameof(AdHocComposeViewModel.IsPreviewStep) && _viewModel.IsPreviewStep)
        {
            WinFormsViewBinding.ResetGridDataSource(previewGrid, _viewModel.PreviewRows);
        }
    }

    /// <summary>
    /// Copies view model values into the controls after any change the view model may have made
    /// itself, such as a template, file or channel change.
    /// </summary>
    private void SyncEditorFields()
    {
        // Assigning Text raises TextChanged and moves the caret, so it is set only when the text
        // differs.
        if (!string.Equals(batchNameTextBox.Text, _viewModel.BatchName, StringComparison.Ordinal))
        {
            batchNameTextBox.Text = _viewModel.BatchName;
        }
        filePathLabel.Text = string.IsNullOrWhiteSpace(_viewModel.FilePath) ? "No file selected" : _viewModel.FilePath;
        // The flag is cleared in finally, so an exception during the sync cannot leave the message
        // boxes muted for good.
        _suppressMessageEvents = true;
        try
        {
            SyncTextBox(mainMessage1TextBox, _viewModel.MainMessage1);
            SyncTextBox(mainMessage2TextBox, _viewModel.MainMessage2);
            SyncTextBox(mainMessage3TextBox, _viewModel.MainMessage3);
            SyncTextBox(mainMessage4TextBox, _viewModel.MainMessage4);
            SyncTextBox(mainMessage5TextBox, _viewModel.MainMessage5);
            SyncTextBox(introTextBox, _viewModel.IntroContent);
        }
        finally
        {
            _suppressMessageEvents = false;
        }
        placeholderHintLabel.Text = _viewModel.PlaceholderHint;
        previewCountsLabel.Text = _viewModel.PreviewSummary;
        folderPathLabel.Text = string.IsNullOrWhiteSpace(_viewModel.WatchFolderPath) ? "No watch folder selected" : _viewModel.WatchFolderPath;
        RefreshMobileHeaderPicker();
        mobileHeaderHintLabel.Text = _viewModel.MobileColumnHint;
        // A blank status hides the prefix completely; otherwise the text reads "Status: " followed
        // by the value.
        pendingApiTemplateStatusLabel.Text = string.IsNullOrWhiteSpace(_viewModel.PendingApiTemplateStatus) ? string.Empty : $"Status: {_viewModel.PendingApiTemplateStatus}";
        if (autoSendCheckBox.Checked != _viewModel.AutoSendFromNextFile)
        {
            autoSendCheckBox.Checked = _viewModel.AutoSendFromNextFile;
        }
        if (sendImmediatelyCheckBox.Checked != _viewModel.SendImmediately)
        {
            sendImmediatelyCheckBox.Checked = _viewModel.SendImmediately;
        }

        // Rebuilds the picker value from today plus the stored time, e.g. 14:30 gives today at
        // 14:30. It is assigned only when it differs, so ValueChanged is not raised for nothing.
        var pickerDateTime = DateTime.Today.Add(_viewModel.PreferredSendTime.ToTimeSpan());
        if (preferredSendTimePicker.Value != pickerDateTime)
        {
            preferredSendTimePicker.Value = pickerDateTime;
        }
        preferredSendTimePicker.Enabled = !_viewModel.SendImmediately;
        preferredSendTimeLabel.Enabled = !_viewModel.SendImmediately;
        preferredSendTimeHintLabel.Text = _viewModel.PreferredSendTimeHint;

        // This can only open the section, never close it: it forces the section open when auto
        // send is allowed and in use, e.g. an active watch reopens a section the user had
        // collapsed.
        if (_viewModel.AllowsAutoSend && (_viewModel.AutoSendFromNextFile || _viewModel.AutoSendCurrentlyEnabled || _autoSendExpanded))
        {
            _autoSendExpanded = true;
        }
        autoSendCheckBox.Enabled = _viewModel.AllowsAutoSend;
        // The folder controls are usable only when the channel allows auto send and the box is
        // ticked.
        folderBrowseButton.Enabled = _viewModel.AllowsAutoSend && autoSendCheckBox.Checked;
        folderPathLabel.Enabled = _viewModel.AllowsAutoSend && autoSendCheckBox.Checked;
        autoSendStatusLabel.Text = _viewModel.AutoSendCurrentlyEnabled
            ? "Auto Send is ON — watching folder for new files."
            : "Auto Send is OFF.";
        ApplyAutoSendSectionVisibility();
        ApplyMobileHeaderVisibility();
    }

    /// <summary>
    /// The arrow shows the state: ▾ when expanded, ▸ when collapsed. The toggle itself is hidden on
    /// channels that do not allow auto send.
    /// </summary>
    private void ApplyAutoSendSectionVisibility()
    {
        autoSendToggleButton.Text = _autoSendExpanded
            ? "Automatic sends from a folder (watch folder) ▾"
            : "Automatic sends from a folder (watch folder) ▸";
        autoSendToggleButton.Visible = _viewModel.AllowsAutoSend;
        var autoSendVisible = _autoSendExpanded && _viewModel.AllowsAutoSend;
        autoSendCheckBox.Visible = autoSendVisible;
        folderBrowseButton.Visible = autoSendVisible;
        folderPathLabel.Visible = autoSendVisible;
        autoSendStatusLabel.Visible = autoSendVisible;
        // Stop appears only while a watch is running. Resume appears only when none is running and
        // a folder path is already known.
        stopAutoSendButton.Visible = autoSendVisible && _viewModel.AutoSendCurrentlyEnabled;
        resumeAutoSendButton.Visible = autoSendVisible && !_viewModel.AutoSendCurrentlyEnabled && !string.IsNullOrWhiteSpace(_viewModel.WatchFolderPath);
    }

    private void ApplyMobileHeaderVisibility()
    {
        // The mapping controls appear only on the file step and only when the view model asks for
        // them; the hint also needs non-blank text.
        var visible = _viewModel.IsFileStep && _viewModel.ShowMobileColumnMapping;
        mobileHeaderLabel.Visible = visible;
        mobileHeaderComboBox.Visible = visible;
        mobileHeaderHintLabel.Visible = visible && !string.IsNullOrWhiteSpace(_viewModel.MobileColumnHint);
    }

    private void RefreshMobileHeaderPicker()
    {
        _suppressMobileHeaderEvents = true;
        try
        {
            // Binds to a List copy of the headers rather than to the observable collection itself;
            // the DataSource is cleared first so the combo box takes up the new copy.
            var headers = _viewModel.SpreadsheetHeaders.ToList();
            mobileHeaderComboBox.DataSource = null;
            mobileHeaderComboBox.DataSource = headers.Count == 0 ? new List<string>() : headers;
            if (headers.Count == 0)
            {
                mobileHeaderComboBox.SelectedIndex = -1;
                return;
            }
            // Matching ignores case, so a stored "Mobile" selects a header "MOBILE". With no match
            // the index is -1 and nothing is selected.
            var index = headers.FindIndex(header => string.Equals(header, _viewModel.SelectedMobileHeader, StringComparison.OrdinalIgnoreCase));
            mobileHeaderComboBox.SelectedIndex = index;
        }
        finally
        {
            _suppressMobileHeaderEvents = false;
        }
    }

    private static void SyncTextBox(TextBox textBox, string value)
    {
        // Ordinal comparison, so a change in case alone still counts as a difference and is
        // written.
        if (!string.Equals(textBox.Text, value, StringComparison.Ordinal))
        {
            textBox.Text = value;
        }
    }

    private async Task BrowseForFileAsync()
    {
        // CheckFileExists makes the dialog reject names of files that do not exist before OK
        // returns.
        using var dialog = new OpenFileDialog
        {
            Title = "Select One-Time Send file",
            Filter = "Spreadsheets (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        // The file is set on the view model, then the buttons and labels are refreshed because the
        // file path feeds both.
        await _viewModel.SetFilePathAsync(dialog.FileName);
        UpdateCommandButtons();
        SyncEditorFields();
    }

    private void BrowseForFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose folder to watch for Auto Send",
            UseDescriptionForTitle = true
        };
        // A stored folder is preselected only if it still exists on disk; otherwise the dialog
        // opens at its default location.
        if (!string.IsNullOrWhiteSpace(_viewModel.WatchFolderPath) && Directory.Exists(_viewModel.WatchFolderPath))
        {
            dialog.SelectedPath = _viewModel.WatchFolderPath;
        }
        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }
        _viewModel.WatchFolderPath = dialog.SelectedPath;
        SyncEditorFields();
    }

    private void ConfigurePreviewGrid()
    {
        if (_previewGridConfigured)
        {
            return;
        }

        // Turned off so that only the seven declared columns appear, whatever other properties the
        // row type has.
        previewGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(previewGrid);
        previewGrid.Columns.Clear();
        // The fill weights total 110, so Message preview gets 28/110, about 25%. With the intro
        // column hidden, the visible columns share 92, which gives it about 30%.
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocComposePreviewRowItem.RowNumber), HeaderText = "Row", FillWeight = 8 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocComposePreviewRowItem.MobileNumber), HeaderText = "Mobile", FillWeight = 14 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocComposePreviewRowItem.DisplayName), HeaderText = "Name", FillWeight = 14 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocComposePreviewRowItem.MessageVariantNumber), HeaderText = "Msg#", FillWeight = 8 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(AdHocComposePreviewRowItem.RenderedIntroBody),
            HeaderText = "Intro (unsaved only)",
            FillWeight = 18,
            Name = "IntroColumn"
        });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocComposePreviewRowItem.RenderedBody), HeaderText = "Message preview", FillWeight = 28 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AdHocComposePreviewRowItem.ErrorMessage), HeaderText = "Error", FillWeight = 20 });
        _previewGridConfigured = true;
        // Called once the intro column exists, so its visibility matches the current intro setting
        // from the start.
        ApplyIntroVisibility();
    }

    private void RefreshChannelPicker()
    {
        _suppressTemplateEvents = true;
        try
        {
            channelComboBox.DataSource = null;
            channelComboBox.DataSource = _viewModel.ProviderLabels.ToList();
            var items = _viewModel.ProviderLabels.ToList();
            var index = items.FindIndex(label => string.Equals(label, _viewModel.SelectedProvider, StringComparison.Ordinal));
            // If the selected provider is not in the list, the first provider is shown selected.
            // The view model is not changed, because the suppress flag is set.
            channelComboBox.SelectedIndex = index >= 0 ? index : 0;
        }
        finally
        {
            _suppressTemplateEvents = false;
        }
    }

    private void RefreshTemplatePicker()
    {
        _suppressTemplateEvents = true;
        try
        {
            templateComboBox.DataSource = null;
            var labels = _viewModel.TemplateLabels.ToList();
            // An empty list is replaced by a single blank entry, and the selection is then set to
            // -1, so nothing is shown selected.
            templateComboBox.DataSource = labels.Count == 0 ? new List<string> { string.Empty } : labels;
            var index = labels.FindIndex(label => string.Equals(label, _viewModel.SelectedTemplateLabel, StringComparison.Ordinal));
            // Falls back to the first template when the stored label is missing, or to no
            // selection when the list is empty.
            templateComboBox.SelectedIndex = index >= 0 ? index : labels.Count > 0 ? 0 : -1;
        }
        finally
        {
            _suppressTemplateEvents = false;
        }
    }

    private void ApplyStepVisibility()
    {
        filePanel.Visible = _viewModel.IsFileStep;
        // The mapping panel is always hidden; the three steps use only the file, body and preview
        // panels.
        mappingPanel.Visible = false;
        bodyPanel.Visible = _viewModel.IsBodyStep;
        previewPanel.Visible = _viewModel.IsPreviewStep;
        // The body step title depends on the channel and the intro setting. An unknown step keeps
        // the current text.
        stepLabel.Text = _viewModel.CurrentStep switch
        {
            AdHocComposeWizardStep.File => "Step 1 of 3 — File",
            AdHocComposeWizardStep.Body => _viewModel.IsWhatsAppApiChannel
                ? "Step 2 of 3 — Approved WhatsApp API template"
                : _viewModel.IsIntroMessageEnabled
                    ? "Step 2 of 3 — Intro + main messages"
                    : "Step 2 of 3 — Main messages",
            AdHocComposeWizardStep.Preview => "Step 3 of 3 — Preview",
            _ => stepLabel.Text
        };
        ApplyIntroVisibility();
        ApplyChannelUi();
        ApplyMobileHeaderVisibility();
    }

    private void ApplyChannelUi()
    {
        var isApi = _viewModel.IsWhatsAppApiChannel;
        saveTemplateButton.Visible = !isApi;
        createApiTemplateButton.Visible = isApi;
        refreshApiTemplateButton.Visible = isApi;
        pendingApiTemplateStatusLabel.Visible = isApi && !string.IsNullOrWhiteSpace(_viewModel.PendingApiTemplateStatus);
        templatePickerLabel.Text = isApi
            ? "Approved WhatsApp API template (Meta-approved only)"
            : "Template preset (max 5; each stores intro + mains)";
        // On the API channel the first box becomes a read-only view of the approved template body,
        // and messages 2 to 5 are hidden.
        mainMessage1TextBox.ReadOnly = isApi;
        mainMessage2Label.Visible = !isApi;
        mainMessage2TextBox.Visible = !isApi;
        mainMessage3Label.Visible = !isApi;
        mainMessage3TextBox.Visible = !isApi;
        mainMessage4Label.Visible = !isApi;
        mainMessage4TextBox.Visible = !isApi;
        mainMessage5Label.Visible = !isApi;
        mainMessage5TextBox.Visible = !isApi;
        autoSendCheckBox.Enabled = _viewModel.AllowsAutoSend;
        // Overrides any collapse by the user: the section opens whenever auto send is allowed and
        // closes when it is not.
        if (_viewModel.AllowsAutoSend)
        {
            _autoSendExpanded = true;
        }
        else
        {
            _autoSendExpanded = false;
        }
        ApplyAutoSendSectionVisibility();
        mainMessage1Label.Text = isApi ? "Approved template body (read-only preview)" : "Main message 1";
    }

    private void ApplyIntroVisibility()
    {
        var show = _viewModel.IsIntroMessageEnabled && _viewModel.AllowsIntroAndVariants;
        introLabel.Visible = show;
        introTextBox.Visible = show;

        // Shifts the main message editors up by 100 pixels when the intro is hidden. Each editor
        // stays 106 pixels below the one before it, so with the intro hidden message 1 sits at 112
        // and message 5 at 536.
        var baseTop = show ? 212 : 112;
        PositionMainMessageEditor(mainMessage1Label, mainMessage1TextBox, baseTop);
        PositionMainMessageEditor(mainMessage2Label, mainMessage2TextBox, baseTop + 106);
        PositionMainMessageEditor(mainMessage3Label, mainMessage3TextBox, baseTop + 212);
        PositionMainMessageEditor(mainMessage4Label, mainMessage4TextBox, baseTop + 318);
        PositionMainMessageEditor(mainMessage5Label, mainMessage5TextBox, baseTop + 424);

        if (_previewGridConfigured)
        {
            var introColumn = previewGrid.Columns["IntroColumn"];
            if (introColumn is not null)
            {
                introColumn.Visible = show;
            }
        }
    }

    private static void PositionMainMessageEditor(Label label, TextBox textBox, int top)
    {
        label.Location = new System.Drawing.Point(0, top);
        // The text box is kept 24 pixels below its label, the same spacing
        // ConfigureMainMessageEditor uses.
        textBox.Location = new System.Drawing.Point(0, top + 24);
    }

    private void UpdateCommandButtons()
    {
        backButton.Enabled = _viewModel.GoBackCommand.CanExecute(null);
        nextButton.Enabled = _viewModel.GoNextCommand.CanExecute(null);
        sendButton.Enabled = _viewModel.SendCommand.CanExecute(null);
        // Next and Send share the command row: Send appears only on the preview step and Next on
        // the other steps.
        nextButton.Visible = !_viewModel.IsPreviewStep;
        sendButton.Visible = _viewModel.IsPreviewStep;
        // Called last, after Next and Send have swapped visibility and changed their enabled
        // state.
        DefaultActionBinder.Apply(this);
    }
}
