/*
 * Builds and drives a scrolling settings page whose controls are all absolutely positioned inside
 * one panel and bound to a single SystemSettingsViewModel. The constructor creates the controls
 * first, then wires two-way text and checkbox bindings, button clicks that run view-model
 * commands, and PropertyChanged handlers that toggle Enabled and Visible. The folder-automation
 * blocks are shown only when the view model's flags allow them. Each change to those flags re-runs
 * a layout pass that stacks the visible blocks and moves the Updates section and everything below
 * it by one offset, computed from the designer positions. Database backup and restore each go
 * through a file dialog, and restore also needs a Yes confirmation, before the view model is
 * called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Settings page hosted by navigation; it keeps no data of its own beyond the layout origins, and
/// reads and writes everything through the view model.
/// </summary>
public class SystemSettingsView : UserControl, INavigationAware, IDefaultActionView
{
    /// <summary>
    /// The only data source for the page: every binding, click handler and PropertyChanged
    /// subscription below targets this instance.
    /// </summary>
    private readonly SystemSettingsViewModel _viewModel;

    /// <summary>
    /// Designer locations of <see cref="_updatesSectionLabel"/> and every non-automation control
    /// below it, captured on the first layout pass so the automation blocks can shift them.
    /// </summary>
    private Dictionary<Control, Point>? _postAutomationOrigins;

    /// <summary>
    /// InitializeComponent must run before WireViewModel, because the control fields are null until
    /// it creates them and every binding and handler dereferences them.
    /// </summary>
    public SystemSettingsView(SystemSettingsViewModel viewModel)
    {
        _viewModel = viewModel;

        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Save is the view's default button; its Enabled state comes from the CanSave binding at the
    /// end of WireViewModel.
    /// </summary>
    public IButtonControl? DefaultAction => _saveButton;

    /// <summary>
    /// Each navigation to the page asks the view model to load its state again; the view does not
    /// wait for that load, and the bindings refresh the controls as properties change.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _viewModel.InitializeAsync();

    /// <summary>
    /// Wiring runs once, from the constructor. Text and checkbox bindings use OnPropertyChanged, so
    /// every keystroke or toggle is written straight into the view model, and formattingEnabled
    /// false passes raw values through. Anything not plain one-to-one is handled by a
    /// PropertyChanged subscription instead of a binding.
    /// </summary>
    private void WireViewModel()
    {
        // Typing in any of these boxes only changes view-model properties; nothing is stored until
        // a Save or Apply command runs.
        _phoneNumberIdTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.WhatsAppPhoneNumberId),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _wabaIdTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.WhatsAppWabaId),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _accessTokenTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.WhatsAppAccessToken),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _documentsRootTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.DocumentsRootFolder),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _submittedKeywordsTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.SubmittedKeywords),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _connectionStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.ConnectionStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _inboundStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.InboundStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);

        // Click handlers are async lambdas, so the UI thread stays free while a command runs; busy
        // and result state come back through IsBusy, StatusMessage and ErrorMessage.
        _saveButton.Click += async (_, _) => await _viewModel.SaveCommand.ExecuteAsync(null);
        _backupDatabaseButton.Click += async (_, _) => await BackupDatabaseAsync();
        _restoreDatabaseButton.Click += async (_, _) => await RestoreDatabaseAsync();
        // FindForm gives the view model the owning form, for example as a dialog parent; it is
        // null if the view is not yet inside a form.
        _connectMetaButton.Click += async (_, _) => await _viewModel.ConnectWithMetaAsync(FindForm());
        _testConnectionButton.Click += async (_, _) => await _viewModel.TestConnectionAsync();
        _disconnectButton.Click += async (_, _) => await _viewModel.DisconnectWhatsAppAsync();
        // All four Browse buttons share BrowseFolder. Each passes a setter lambda for its own
        // property, a dialog title and the current value used to seed the dialog.
        _browseDocumentsButton.Click += (_, _) => BrowseDocumentsRoot();
        _browseAutoSendFolderButton.Click += (_, _) => BrowseFolder(
            path => _viewModel.AutoSendFolderPath = path,
            "Select One-Time Send watch folder",
            _viewModel.AutoSendFolderPath);
        _browseMasterAutoImportFolderButton.Click += (_, _) => BrowseFolder(
            path => _viewModel.MasterAutoImportFolderPath = path,
            "Select master Auto Import watch folder",
            _viewModel.MasterAutoImportFolderPath);
        _browseRenewalAutoImportFolderButton.Click += (_, _) => BrowseFolder(
            path => _viewModel.RenewalAutoImportFolderPath = path,
            "Select renewal Auto Import watch folder",
            _viewModel.RenewalAutoImportFolderPath);
        _saveAutoSendFolderButton.Click += async (_, _) => await _viewModel.SaveAutoSendFolderCommand.ExecuteAsync(null);
        _stopAutoSendButton.Click += async (_, _) => await _viewModel.StopAutoSendCommand.ExecuteAsync(null);
        _resumeAutoSendButton.Click += async (_, _) => await _viewModel.ResumeAutoSendCommand.ExecuteAsync(null);
        _saveMasterAutoImportFolderButton.Click += async (_, _) => await _viewModel.SaveMasterAutoImportFolderCommand.ExecuteAsync(null);
        _stopMasterAutoImportButton.Click += async (_, _) => await _viewModel.StopMasterAutoImportCommand.ExecuteAsync(null);
        _resumeMasterAutoImportButton.Click += async (_, _) => await _viewModel.ResumeMasterAutoImportCommand.ExecuteAsync(null);
        _saveRenewalAutoImportFolderButton.Click += async (_, _) => await _viewModel.SaveRenewalAutoImportFolderCommand.ExecuteAsync(null);
        _stopRenewalAutoImportButton.Click += async (_, _) => await _viewModel.StopRenewalAutoImportCommand.ExecuteAsync(null);
        _resumeRenewalAutoImportButton.Click += async (_, _) => await _viewModel.ResumeRenewalAutoImportCommand.ExecuteAsync(null);
        // These two commands run synchronously with Execute, unlike the async commands around
        // them.
        _createDesktopShortcutButton.Click += (_, _) => _viewModel.CreateDesktopShortcutCommand.Execute(null);
        _saveAutoStartButton.Click += (_, _) => _viewModel.SaveAutoStartCommand.Execute(null);
        _checkForUpdatesButton.Click += async (_, _) => await _viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        _applyUpdateButton.Click += async (_, _) => await _viewModel.ApplyUpdateCommand.ExecuteAsync(null);
        _saveAutoCheckButton.Click += async (_, _) => await _viewModel.SaveAutoCheckPreferenceCommand.ExecuteAsync(null);
        _updateStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.UpdateStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        // Ticking this box only sets CheckForUpdatesAutomatically; the Apply button next to it
        // runs the command that saves the preference.
        _checkForUpdatesAutomaticallyCheckBox.DataBindings.Add(
            nameof(CheckBox.Checked),
            _viewModel,
            nameof(SystemSettingsViewModel.CheckForUpdatesAutomatically),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);

        // The version label needs a text prefix, and the two update buttons take their Enabled
        // state from separate flags, so they are refreshed by hand. A null property name is
        // treated as "everything changed".
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is null or nameof(SystemSettingsViewModel.CurrentAppVersion)
                or nameof(SystemSettingsViewModel.CanCheckForUpdates)
                or nameof(SystemSettingsViewModel.CanApplyUpdate))
            {
                // Renders, for example, "Current version: " followed by the view model's value;
                // this overwrites the designer placeholder on the first refresh.
                _currentAppVersionLabel.Text = $"Current version: {_viewModel.CurrentAppVersion}";
                _checkForUpdatesButton.Enabled = _viewModel.CanCheckForUpdates;
                _applyUpdateButton.Enabled = _viewModel.CanApplyUpdate;
            }
        };

        _autoSendFolderTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.AutoSendFolderPath),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _masterAutoImportFolderTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.MasterAutoImportFolderPath),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _renewalAutoImportFolderTextBox.DataBindings.Add(
            nameof(TextBox.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.RenewalAutoImportFolderPath),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _autoSendStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.AutoSendStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _autoSendChannelLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.AutoSendChannelSummary),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _masterAutoImportStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.MasterAutoImportStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _renewalAutoImportStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.RenewalAutoImportStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _startOnWindowsSignInCheckBox.DataBindings.Add(
            nameof(CheckBox.Checked),
            _viewModel,
            nameof(SystemSettingsViewModel.StartOnWindowsSignIn),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        _desktopShortcutStatusLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.DesktopShortcutStatus),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
        // Save, Turn off and Turn on buttons re-evaluate on their own Can* flag and also on every
        // IsBusy change, so they update when the page goes busy or idle even if only IsBusy is
        // raised.
        BindCommandEnabled(_saveAutoSendFolderButton, () => _viewModel.CanSaveAutoSendFolder, nameof(SystemSettingsViewModel.CanSaveAutoSendFolder));
        BindCommandEnabled(_stopAutoSendButton, () => _viewModel.CanStopAutoSend, nameof(SystemSettingsViewModel.CanStopAutoSend));
        BindCommandEnabled(_resumeAutoSendButton, () => _viewModel.CanResumeAutoSend, nameof(SystemSettingsViewModel.CanResumeAutoSend));
        BindCommandEnabled(_saveMasterAutoImportFolderButton, () => _viewModel.CanSaveMasterAutoImportFolder, nameof(SystemSettingsViewModel.CanSaveMasterAutoImportFolder));
        BindCommandEnabled(_stopMasterAutoImportButton, () => _viewModel.CanStopMasterAutoImport, nameof(SystemSettingsViewModel.CanStopMasterAutoImport));
        BindCommandEnabled(_resumeMasterAutoImportButton, () => _viewModel.CanResumeMasterAutoImport, nameof(SystemSettingsViewModel.CanResumeMasterAutoImport));
        BindCommandEnabled(_saveRenewalAutoImportFolderButton, () => _viewModel.CanSaveRenewalAutoImportFolder, nameof(SystemSettingsViewModel.CanSaveRenewalAutoImportFolder));
        BindCommandEnabled(_stopRenewalAutoImportButton, () => _viewModel.CanStopRenewalAutoImport, nameof(SystemSettingsViewModel.CanStopRenewalAutoImport));
        BindCommandEnabled(_resumeRenewalAutoImportButton, () => _viewModel.CanResumeRenewalAutoImport, nameof(SystemSettingsViewModel.CanResumeRenewalAutoImport));
        // Browse buttons and watch-folder boxes are enabled only while their automation is
        // configured; unlike the command buttons, they ignore IsBusy.
        BindConfiguredEnabled(_browseAutoSendFolderButton, () => _viewModel.AutoSendConfigured, nameof(SystemSettingsViewModel.AutoSendConfigured));
        BindConfiguredEnabled(_autoSendFolderTextBox, () => _viewModel.AutoSendConfigured, nameof(SystemSettingsViewModel.AutoSendConfigured));
        BindConfiguredEnabled(_browseMasterAutoImportFolderButton, () => _viewModel.MasterAutoImportConfigured, nameof(SystemSettingsViewModel.MasterAutoImportConfigured));
        BindConfiguredEnabled(_masterAutoImportFolderTextBox, () => _viewModel.MasterAutoImportConfigured, nameof(SystemSettingsViewModel.MasterAutoImportConfigured));
        BindConfiguredEnabled(_browseRenewalAutoImportFolderButton, () => _viewModel.RenewalAutoImportConfigured, nameof(SystemSettingsViewModel.RenewalAutoImportConfigured));
        BindConfiguredEnabled(_renewalAutoImportFolderTextBox, () => _viewModel.RenewalAutoImportConfigured, nameof(SystemSettingsViewModel.RenewalAutoImportConfigured));
        // The heading text is bound, and a change to it also triggers RelayoutAutomationSection
        // through the handler below.
        _automationSectionLabel.DataBindings.Add(
            nameof(Label.Text),
            _viewModel,
            nameof(SystemSettingsViewModel.AutomationSectionTitle),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);

        // One-Time Send controls share ShowOneTimeSendAutomation, and master and renewal controls
        // share ShowImportAutomation. Hidden controls keep their last Location, and the layout
        // pass skips them.
        BindVisible(_autoSendStatusLabel, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_autoSendChannelLabel, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_autoSendFolderLabel, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_autoSendFolderTextBox, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_browseAutoSendFolderButton, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_saveAutoSendFolderButton, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_stopAutoSendButton, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_resumeAutoSendButton, () => _viewModel.ShowOneTimeSendAutomation, nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation));
        BindVisible(_masterAutoImportStatusLabel, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_masterAutoImportFolderLabel, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_masterAutoImportFolderTextBox, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_browseMasterAutoImportFolderButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_saveMasterAutoImportFolderButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_stopMasterAutoImportButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_resumeMasterAutoImportButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_renewalAutoImportStatusLabel, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_renewalAutoImportFolderLabel, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_renewalAutoImportFolderTextBox, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_browseRenewalAutoImportFolderButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_saveRenewalAutoImportFolderButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_stopRenewalAutoImportButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));
        BindVisible(_resumeRenewalAutoImportButton, () => _viewModel.ShowImportAutomation, nameof(SystemSettingsViewModel.ShowImportAutomation));

        // Runs once now, so the page opens with the layout that matches the current flags. The
        // same call captures the post-automation origins from the designer positions before
        // anything below Updates has moved.
        RelayoutAutomationSection();
        _viewModel.PropertyChanged += (_, args) =>
        {
            // Only the two Show flags and the section title re-run layout. Other property changes
            // leave control positions alone.
            if (args.PropertyName is null or nameof(SystemSettingsViewModel.ShowOneTimeSendAutomation)
                or nameof(SystemSettingsViewModel.ShowImportAutomation)
                or nameof(SystemSettingsViewModel.AutomationSectionTitle))
            {
                RelayoutAutomationSection();
            }
        };

        // The documents-root row and the submitted-keywords row share one visibility flag, so they
        // appear and disappear together; their designer positions do not change.
        WinFormsViewBinding.BindVisible(
            _documentsRootLabel,
            _viewModel,
            () => _viewModel.IsDocumentsRootVisible,
            nameof(SystemSettingsViewModel.IsDocumentsRootVisible));
        WinFormsViewBinding.BindVisible(
            _documentsRootTextBox,
            _viewModel,
            () => _viewModel.IsDocumentsRootVisible,
            nameof(SystemSettingsViewModel.IsDocumentsRootVisible));
        WinFormsViewBinding.BindVisible(
            _browseDocumentsButton,
            _viewModel,
            () => _viewModel.IsDocumentsRootVisible,
            nameof(SystemSettingsViewModel.IsDocumentsRootVisible));
        WinFormsViewBinding.BindVisible(
            _submittedKeywordsLabel,
            _viewModel,
            () => _viewModel.IsDocumentsRootVisible,
            nameof(SystemSettingsViewModel.IsDocumentsRootVisible));
        WinFormsViewBinding.BindVisible(
            _submittedKeywordsTextBox,
            _viewModel,
            () => _viewModel.IsDocumentsRootVisible,
            nameof(SystemSettingsViewModel.IsDocumentsRootVisible));
        // Status and error text each go to their own label, paired with a Has* flag that the
        // shared helper uses together with the message.
        WinFormsViewBinding.BindMessageLabel(
            _statusLabel,
            _viewModel,
            () => _viewModel.StatusMessage,
            () => _viewModel.HasStatusMessage,
            nameof(SystemSettingsViewModel.StatusMessage),
            nameof(SystemSettingsViewModel.HasStatusMessage));
        WinFormsViewBinding.BindMessageLabel(
            _errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(SystemSettingsViewModel.ErrorMessage),
            nameof(SystemSettingsViewModel.HasErrorMessage));
        // The marquee bar starts hidden in the designer and is shown only while IsBusy is true.
        WinFormsViewBinding.BindVisible(
            _busyProgressBar,
            _viewModel,
            () => _viewModel.IsBusy,
            nameof(SystemSettingsViewModel.IsBusy));
        // Save's Enabled state comes straight from CanSave through data binding, not from a
        // PropertyChanged handler.
        _saveButton.DataBindings.Add(
            nameof(Button.Enabled),
            _viewModel,
            nameof(SystemSettingsViewModel.CanSave),
            formattingEnabled: false,
            DataSourceUpdateMode.OnPropertyChanged);
    }

    /// <summary>
    /// Seeds the dialog from the textbox text, which the OnPropertyChanged binding keeps equal to
    /// DocumentsRootFolder.
    /// </summary>
    private void BrowseDocumentsRoot() =>
        BrowseFolder(
            path => _viewModel.DocumentsRootFolder = path,
            "Select the root folder for WhatsApp document downloads",
            _documentsRootTextBox.Text);

    /// <summary>
    /// Shared folder picker. A null current path becomes an empty string so the dialog opens at its
    /// default location. The setter is called only on OK, so Cancel leaves the bound property
    /// unchanged.
    /// </summary>
    private void BrowseFolder(Action<string> assignPath, string description, string? currentPath)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            SelectedPath = currentPath ?? string.Empty
        };

        // The chosen path is written through the setter, and the TextBox binding then shows the
        // new value.
        if (WinFormsUiThread.ShowDialog(dialog, this) == DialogResult.OK)
        {
            assignPath(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Sets Enabled right away so the control is correct before any event, then re-reads the getter
    /// whenever the named property, IsBusy, or all properties (null name) change. Property names
    /// are compared ordinally, so they must match the view-model names exactly.
    /// </summary>
    private void BindCommandEnabled(Control control, Func<bool> getter, string propertyName)
    {
        control.Enabled = getter();
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is null
                || string.Equals(args.PropertyName, propertyName, StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(SystemSettingsViewModel.IsBusy), StringComparison.Ordinal))
            {
                control.Enabled = getter();
            }
        };
    }

    /// <summary>
    /// Same pattern as BindCommandEnabled, but reacts only to its own property or a null name,
    /// never to IsBusy.
    /// </summary>
    private void BindConfiguredEnabled(Control control, Func<bool> getter, string propertyName)
    {
        control.Enabled = getter();
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is null || string.Equals(args.PropertyName, propertyName, StringComparison.Ordinal))
            {
                control.Enabled = getter();
            }
        };
    }

    /// <summary>
    /// Sets Visible now and again whenever the named property or all properties change; the layout
    /// pass runs separately.
    /// </summary>
    private void BindVisible(Control control, Func<bool> getter, string propertyName)
    {
        control.Visible = getter();
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is null || string.Equals(args.PropertyName, propertyName, StringComparison.Ordinal))
            {
                control.Visible = getter();
            }
        };
    }

    /// <summary>
    /// Places the visible folder automation blocks (One-Time Send first, then the import
    /// blocks) and re-anchors Updates and all following designer controls below them.
    /// </summary>
    private void RelayoutAutomationSection()
    {
        // Block stacking starts 32 pixels below the heading. With the designer heading at 498, the
        // first status label lands at 530.
        var y = _automationSectionLabel.Location.Y + 32;

        // The One-Time Send block always takes 24 + 32 + 36 + 48 = 140 pixels of height when
        // shown.
        if (_viewModel.ShowOneTimeSendAutomation)
        {
            Place(_autoSendStatusLabel, 40, y);
            y += 24;
            Place(_autoSendChannelLabel, 40, y);
            y += 32;
            // Folder labels sit 4 pixels below their textbox and Browse buttons 2 pixels above it,
            // so text and button line up with the 23-pixel box.
            Place(_autoSendFolderLabel, 40, y + 4);
            Place(_autoSendFolderTextBox, 280, y);
            Place(_browseAutoSendFolderButton, 652, y - 2);
            y += 36;
            Place(_saveAutoSendFolderButton, 40, y);
            Place(_stopAutoSendButton, 160, y);
            Place(_resumeAutoSendButton, 270, y);
            y += 48;
        }

        // The import block holds master and renewal rows back to back and takes 2 × (32 + 36 + 48)
        // = 232 pixels when shown.
        if (_viewModel.ShowImportAutomation)
        {
            Place(_masterAutoImportStatusLabel, 40, y);
            y += 32;
            Place(_masterAutoImportFolderLabel, 40, y + 4);
            Place(_masterAutoImportFolderTextBox, 280, y);
            Place(_browseMasterAutoImportFolderButton, 652, y - 2);
            y += 36;
            Place(_saveMasterAutoImportFolderButton, 40, y);
            Place(_stopMasterAutoImportButton, 160, y);
            Place(_resumeMasterAutoImportButton, 270, y);
            y += 48;
            Place(_renewalAutoImportStatusLabel, 40, y);
            y += 32;
            Place(_renewalAutoImportFolderLabel, 40, y + 4);
            Place(_renewalAutoImportFolderTextBox, 280, y);
            Place(_browseRenewalAutoImportFolderButton, 652, y - 2);
            y += 36;
            Place(_saveRenewalAutoImportFolderButton, 40, y);
            Place(_stopRenewalAutoImportButton, 160, y);
            Place(_resumeRenewalAutoImportButton, 270, y);
            y += 48;
        }

        // Must run before the dictionary is read below. On the first call it captures origins
        // after the automation blocks above have already been placed, which is why automation
        // controls are excluded from the capture.
        EnsurePostAutomationOrigins();
        // The Updates label is always a key: it is not an automation control, and its own Y
        // satisfies the >= test. Its captured designer Y is 898.
        var updatesTop = _postAutomationOrigins![_updatesSectionLabel].Y;
        // Trace: with both blocks shown, y ends at 530 + 140 + 232 = 902, so delta = 902 + 16 −
        // 898 = 20 and Updates moves to 918. With none shown, y stays 530 and delta is −352,
        // lifting Updates to 546. Import only gives delta −120, and One-Time Send only gives −212.
        var delta = y + 16 - updatesTop;

        foreach (var (control, origin) in _postAutomationOrigins)
        {
            // Positions are always origin plus delta, never current plus delta, so repeated
            // relayouts do not add up offsets.
            control.Location = new Point(origin.X, origin.Y + delta);
        }
    }

    /// <summary>Origins of Updates and every control below it on first automation layout.</summary>
    private void EnsurePostAutomationOrigins()
    {
        // Capture happens only once; later calls reuse the first snapshot, so controls added to
        // the panel afterwards are never shifted.
        if (_postAutomationOrigins is not null)
        {
            return;
        }

        _postAutomationOrigins = new Dictionary<Control, Point>();
        // Scans only direct children of the content panel, which are all the page's controls.
        foreach (Control control in _contentPanel.Controls)
        {
            // Automation controls are placed by RelayoutAutomationSection itself. Skipping them
            // keeps a block that was placed low from also being shifted as if it belonged below
            // Updates.
            if (IsAutomationControl(control))
            {
                continue;
            }

            // The >= test includes the Updates label itself. Any non-automation control whose
            // designer Y is at least 898 moves with it, and controls above it never move.
            if (control.Location.Y >= _updatesSectionLabel.Location.Y)
            {
                _postAutomationOrigins[control] = control.Location;
            }
        }
    }

    /// <summary>
    /// Identity check against the heading and every control that RelayoutAutomationSection places.
    /// A new automation control must be added here, or it may be captured and shifted twice.
    /// </summary>
    private bool IsAutomationControl(Control control) =>
        ReferenceEquals(control, _automationSectionLabel)
        || ReferenceEquals(control, _autoSendStatusLabel)
        || ReferenceEquals(control, _autoSendChannelLabel)
        || ReferenceEquals(control, _autoSendFolderLabel)
        || ReferenceEquals(control, _autoSendFolderTextBox)
        || ReferenceEquals(control, _browseAutoSendFolderButton)
        || ReferenceEquals(control, _saveAutoSendFolderButton)
        || ReferenceEquals(control, _stopAutoSendButton)
        || ReferenceEquals(control, _resumeAutoSendButton)
        || ReferenceEquals(control, _masterAutoImportStatusLabel)
        || ReferenceEquals(control, _masterAutoImportFolderLabel)
        || ReferenceEquals(control, _masterAutoImportFolderTextBox)
        || ReferenceEquals(control, _browseMasterAutoImportFolderButton)
        || ReferenceEquals(control, _saveMasterAutoImportFolderButton)
        || ReferenceEquals(control, _stopMasterAutoImportButton)
        || ReferenceEquals(control, _resumeMasterAutoImportButton)
        || ReferenceEquals(control, _renewalAutoImportStatusLabel)
        || ReferenceEquals(control, _renewalAutoImportFolderLabel)
        || ReferenceEquals(control, _renewalAutoImportFolderTextBox)
        || ReferenceEquals(control, _browseRenewalAutoImportFolderButton)
        || ReferenceEquals(control, _saveRenewalAutoImportFolderButton)
        || ReferenceEquals(control, _stopRenewalAutoImportButton)
        || ReferenceEquals(control, _resumeRenewalAutoImportButton);

    /// <summary>
    /// Sets Location only; size, visibility and enabled state stay as the bindings left them.
    /// </summary>
    private static void Place(Control control, int x, int y) => control.Location = new Point(x, y);

    private async Task BackupDatabaseAsync()
    {
        // The default name embeds local time to the second, for example
        // selsaren-backup-20240131-154502.db, so repeated backups don't overwrite each other
        // unless the user picks an existing name.
        using var dialog = new SaveFileDialog
        {
            Title = "Backup local database",
            Filter = "SQLite database (*.db)|*.db|Zip archive (*.zip)|*.zip",
            FileName = $"selsaren-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db",
            AddExtension = true,
            DefaultExt = "db",
            OverwritePrompt = true
        };

        // Cancel ends the operation before the view model is called.
        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        // The dialog's full path, with the .db default extension added when needed, is passed to
        // the view model, which handles the backup and reports through the bound status and error
        // labels.
        await _viewModel.BackupDatabaseAsync(dialog.FileName);
    }

    /// <summary>
    /// Restore needs two user gates, a file pick and then a Yes/No confirmation, before anything
    /// reaches the view model.
    /// </summary>
    private async Task RestoreDatabaseAsync()
    {
        // CheckFileExists makes the dialog reject names that do not exist, and Multiselect off
        // guarantees a single FileName.
        using var dialog = new OpenFileDialog
        {
            Title = "Restore local database",
            Filter = "SQLite database (*.db)|*.db|Zip archive (*.zip)|*.zip",
            CheckFileExists = true,
            Multiselect = false
        };

        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        // Button2 makes No the default, so pressing Enter on the warning does not start a restore.
        var confirmation = MessageBox.Show(
            FindForm(),
            "Restore will replace all local data in this installation with the selected backup. "
            + "A safety copy of the current database is created automatically. "
            + "Restart the application after restore to reload all data.\n\nContinue?",
            "Restore database",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        // Any answer other than Yes abandons the restore, keeping the current database.
        if (confirmation != DialogResult.Yes)
        {
            return;
        }

        // Receives the path picked in the first dialog; the warning text shown to the user is the
        // only description of what restore does here.
        await _viewModel.RestoreDatabaseAsync(dialog.FileName);
    }

    /// <summary>
    /// Disposes the designer component container when it exists; the base Control.Dispose then
    /// disposes the child controls, including the content panel and everything inside it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private IContainer? components;
    /// <summary>
    /// Parent of every control on the page; AutoScroll lets the roughly 1400-pixel-tall layout
    /// scroll inside the smaller view, and the layout pass enumerates its Controls.
    /// </summary>
    private Panel _contentPanel = null!;
    private Label _titleLabel = null!;
    private Label _whatsAppSectionLabel = null!;
    private Label _connectionStatusLabel = null!;
    private Label _inboundStatusLabel = null!;
    private Label _phoneNumberIdLabel = null!;
    private TextBox _phoneNumberIdTextBox = null!;
    private Label _wabaIdLabel = null!;
    private TextBox _wabaIdTextBox = null!;
    private Label _accessTokenLabel = null!;
    /// <summary>
    /// Shows masked characters because UseSystemPasswordChar is set in InitializeComponent, while
    /// the binding still carries the real text to the view model.
    /// </summary>
    private TextBox _accessTokenTextBox = null!;
    private Label _documentsRootLabel = null!;
    private TextBox _documentsRootTextBox = null!;
    private Button _browseDocumentsButton = null!;
    private Label _submittedKeywordsLabel = null!;
    private TextBox _submittedKeywordsTextBox = null!;
    private Button _connectMetaButton = null!;
    private Button _testConnectionButton = null!;
    private Button _disconnectButton = null!;
    private Label _databaseSectionLabel = null!;
    private Button _backupDatabaseButton = null!;
    private Button _restoreDatabaseButton = null!;
    /// <summary>
    /// Its Y is the starting point for the automation layout, and its text is bound to
    /// AutomationSectionTitle.
    /// </summary>
    private Label _automationSectionLabel = null!;
    private Label _autoSendStatusLabel = null!;
    private Label _autoSendChannelLabel = null!;
    private Label _autoSendFolderLabel = null!;
    private TextBox _autoSendFolderTextBox = null!;
    private Button _browseAutoSendFolderButton = null!;
    private Button _saveAutoSendFolderButton = null!;
    private Button _stopAutoSendButton = null!;
    private Button _resumeAutoSendButton = null!;
    private Label _masterAutoImportStatusLabel = null!;
    private Label _masterAutoImportFolderLabel = null!;
    private TextBox _masterAutoImportFolderTextBox = null!;
    private Button _browseMasterAutoImportFolderButton = null!;
    private Button _saveMasterAutoImportFolderButton = null!;
    private Button _stopMasterAutoImportButton = null!;
    private Button _resumeMasterAutoImportButton = null!;
    private Label _renewalAutoImportStatusLabel = null!;
    private Label _renewalAutoImportFolderLabel = null!;
    private TextBox _renewalAutoImportFolderTextBox = null!;
    private Button _browseRenewalAutoImportFolderButton = null!;
    private Button _saveRenewalAutoImportFolderButton = null!;
    private Button _stopRenewalAutoImportButton = null!;
    private Button _resumeRenewalAutoImportButton = null!;
    /// <summary>
    /// Its designer Y of 898 is both the threshold for which controls move and the anchor used to
    /// compute the shift.
    /// </summary>
    private Label _updatesSectionLabel = null!;
    private Label _currentAppVersionLabel = null!;
    private Label _updateStatusLabel = null!;
    private CheckBox _checkForUpdatesAutomaticallyCheckBox = null!;
    private Button _saveAutoCheckButton = null!;
    private Button _checkForUpdatesButton = null!;
    private Button _applyUpdateButton = null!;
    private Label _launchSectionLabel = null!;
    private CheckBox _startOnWindowsSignInCheckBox = null!;
    private Button _saveAutoStartButton = null!;
    private Label _desktopShortcutStatusLabel = null!;
    private Button _createDesktopShortcutButton = null!;
    private Button _saveButton = null!;
    private Label _statusLabel = null!;
    private Label _errorLabel = null!;
    private ProgressBar _busyProgressBar = null!;

    /// <summary>
    /// Designer-style construction with absolute coordinates. A control placed at Y of 898 or more
    /// moves with Updates during relayout, while one placed above stays fixed. The automation
    /// coordinates here are only initial values, since the layout pass replaces them in the
    /// constructor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        _contentPanel = new Panel();
        _titleLabel = new Label();
        _whatsAppSectionLabel = new Label();
        _connectionStatusLabel = new Label();
        _inboundStatusLabel = new Label();
        _phoneNumberIdLabel = new Label();
        _phoneNumberIdTextBox = new TextBox();
        _wabaIdLabel = new Label();
        _wabaIdTextBox = new TextBox();
        _accessTokenLabel = new Label();
        _accessTokenTextBox = new TextBox();
        _documentsRootLabel = new Label();
        _documentsRootTextBox = new TextBox();
        _browseDocumentsButton = new Button();
        _submittedKeywordsLabel = new Label();
        _submittedKeywordsTextBox = new TextBox();
        _connectMetaButton = new Button();
        _testConnectionButton = new Button();
        _disconnectButton = new Button();
        _databaseSectionLabel = new Label();
        _backupDatabaseButton = new Button();
        _restoreDatabaseButton = new Button();
        _automationSectionLabel = new Label();
        _autoSendStatusLabel = new Label();
        _autoSendChannelLabel = new Label();
        _autoSendFolderLabel = new Label();
        _autoSendFolderTextBox = new TextBox();
        _browseAutoSendFolderButton = new Button();
        _saveAutoSendFolderButton = new Button();
        _stopAutoSendButton = new Button();
        _resumeAutoSendButton = new Button();
        _masterAutoImportStatusLabel = new Label();
        _masterAutoImportFolderLabel = new Label();
        _masterAutoImportFolderTextBox = new TextBox();
        _browseMasterAutoImportFolderButton = new Button();
        _saveMasterAutoImportFolderButton = new Button();
        _stopMasterAutoImportButton = new Button();
        _resumeMasterAutoImportButton = new Button();
        _renewalAutoImportStatusLabel = new Label();
        _renewalAutoImportFolderLabel = new Label();
        _renewalAutoImportFolderTextBox = new TextBox();
        _browseRenewalAutoImportFolderButton = new Button();
        _saveRenewalAutoImportFolderButton = new Button();
        _stopRenewalAutoImportButton = new Button();
        _resumeRenewalAutoImportButton = new Button();
        _updatesSectionLabel = new Label();
        _currentAppVersionLabel = new Label();
        _updateStatusLabel = new Label();
        _checkForUpdatesAutomaticallyCheckBox = new CheckBox();
        _saveAutoCheckButton = new Button();
        _checkForUpdatesButton = new Button();
        _applyUpdateButton = new Button();
        _launchSectionLabel = new Label();
        _startOnWindowsSignInCheckBox = new CheckBox();
        _saveAutoStartButton = new Button();
        _desktopShortcutStatusLabel = new Label();
        _createDesktopShortcutButton = new Button();
        _saveButton = new Button();
        _statusLabel = new Label();
        _errorLabel = new Label();
        _busyProgressBar = new ProgressBar();
        _contentPanel.SuspendLayout();
        SuspendLayout();

        _contentPanel.Dock = DockStyle.Fill;
        _contentPanel.AutoScroll = true;
        _contentPanel.Padding = new Padding(40);
        _contentPanel.Controls.AddRange(new Control[]
        {
            _busyProgressBar, _errorLabel, _statusLabel, _saveButton, _createDesktopShortcutButton,
            _desktopShortcutStatusLabel, _saveAutoStartButton, _startOnWindowsSignInCheckBox, _launchSectionLabel,
            _applyUpdateButton, _checkForUpdatesButton, _saveAutoCheckButton, _checkForUpdatesAutomaticallyCheckBox,
            _updateStatusLabel, _currentAppVersionLabel, _updatesSectionLabel, _resumeRenewalAutoImportButton,
            _stopRenewalAutoImportButton, _saveRenewalAutoImportFolderButton, _browseRenewalAutoImportFolderButton,
            _renewalAutoImportFolderTextBox, _renewalAutoImportFolderLabel, _renewalAutoImportStatusLabel,
            _resumeMasterAutoImportButton, _stopMasterAutoImportButton, _saveMasterAutoImportFolderButton,
            _browseMasterAutoImportFolderButton, _masterAutoImportFolderTextBox, _masterAutoImportFolderLabel,
            _masterAutoImportStatusLabel, _resumeAutoSendButton, _stopAutoSendButton, _saveAutoSendFolderButton,
            _browseAutoSendFolderButton, _autoSendFolderTextBox, _autoSendFolderLabel, _autoSendChannelLabel,
            _autoSendStatusLabel, _automationSectionLabel, _restoreDatabaseButton, _backupDatabaseButton,
            _databaseSectionLabel, _disconnectButton, _testConnectionButton, _connectMetaButton,
            _submittedKeywordsTextBox, _submittedKeywordsLabel, _browseDocumentsButton, _documentsRootTextBox,
            _documentsRootLabel, _accessTokenTextBox, _accessTokenLabel, _wabaIdTextBox, _wabaIdLabel,
            _phoneNumberIdTextBox, _phoneNumberIdLabel, _inboundStatusLabel, _connectionStatusLabel,
            _whatsAppSectionLabel, _titleLabel
        });

        _titleLabel.AutoSize = true;
        _titleLabel.Font = new Font("Segoe UI Semibold", 20f, FontStyle.Bold);
        _titleLabel.Location = new Point(40, 40);
        _titleLabel.Text = "Settings";

        _whatsAppSectionLabel.AutoSize = true;
        _whatsAppSectionLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        _whatsAppSectionLabel.Location = new Point(40, 90);
        _whatsAppSectionLabel.Text = "WhatsApp Business API";

        _connectionStatusLabel.AutoSize = true;
        _connectionStatusLabel.Location = new Point(40, 122);
        _connectionStatusLabel.Text = "Status: Not connected";

        _inboundStatusLabel.AutoSize = true;
        _inboundStatusLabel.Location = new Point(40, 146);
        _inboundStatusLabel.Text = "Inbound documents: not listening";

        _phoneNumberIdLabel.AutoSize = true;
        _phoneNumberIdLabel.Location = new Point(40, 178);
        _phoneNumberIdLabel.Text = "Phone Number ID";

        _phoneNumberIdTextBox.Location = new Point(280, 174);
        _phoneNumberIdTextBox.Size = new Size(360, 23);

        _wabaIdLabel.AutoSize = true;
        _wabaIdLabel.Location = new Point(40, 214);
        _wabaIdLabel.Text = "WABA ID";

        _wabaIdTextBox.Location = new Point(280, 210);
        _wabaIdTextBox.Size = new Size(360, 23);

        _accessTokenLabel.AutoSize = true;
        _accessTokenLabel.Location = new Point(40, 250);
        _accessTokenLabel.Text = "Access token (manual)";

        _accessTokenTextBox.Location = new Point(280, 246);
        _accessTokenTextBox.Size = new Size(360, 23);
        _accessTokenTextBox.UseSystemPasswordChar = true;

        _documentsRootLabel.AutoSize = true;
        _documentsRootLabel.Location = new Point(40, 286);
        _documentsRootLabel.Text = "Documents root folder";

        _documentsRootTextBox.Location = new Point(280, 282);
        _documentsRootTextBox.Size = new Size(360, 23);

        _browseDocumentsButton.Text = "Browse…";
        _browseDocumentsButton.Location = new Point(652, 280);
        _browseDocumentsButton.Size = new Size(100, 28);

        _submittedKeywordsLabel.AutoSize = true;
        _submittedKeywordsLabel.Location = new Point(40, 322);
        _submittedKeywordsLabel.Text = "Document-submitted keywords";

        _submittedKeywordsTextBox.Location = new Point(280, 318);
        _submittedKeywordsTextBox.Size = new Size(360, 23);
        _submittedKeywordsTextBox.PlaceholderText = "SUBMITTED, DONE";

        _connectMetaButton.Text = "Connect with Meta";
        _connectMetaButton.Location = new Point(40, 358);
        _connectMetaButton.Size = new Size(150, 32);

        _testConnectionButton.Text = "Test connection";
        _testConnectionButton.Location = new Point(200, 358);
        _testConnectionButton.Size = new Size(140, 32);

        _disconnectButton.Text = "Disconnect";
        _disconnectButton.Location = new Point(350, 358);
        _disconnectButton.Size = new Size(120, 32);

        _databaseSectionLabel.AutoSize = true;
        _databaseSectionLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        _databaseSectionLabel.Location = new Point(40, 410);
        _databaseSectionLabel.Text = "Local database";

        _backupDatabaseButton.Text = "Backup database";
        _backupDatabaseButton.Location = new Point(40, 442);
        _backupDatabaseButton.Size = new Size(150, 32);

        _restoreDatabaseButton.Text = "Restore database";
        _restoreDatabaseButton.Location = new Point(200, 442);
        _restoreDatabaseButton.Size = new Size(150, 32);

        _automationSectionLabel.AutoSize = true;
        _automationSectionLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        _automationSectionLabel.Location = new Point(40, 498);
        _automationSectionLabel.Text = "Folder automation";

        _autoSendStatusLabel.AutoSize = true;
        _autoSendStatusLabel.Location = new Point(40, 530);
        _autoSendStatusLabel.Text = "One-Time Send Auto Send: not configured";

        _autoSendChannelLabel.AutoSize = true;
        _autoSendChannelLabel.ForeColor = SystemColors.GrayText;
        _autoSendChannelLabel.Location = new Point(40, 554);
        _autoSendChannelLabel.Text = "Enable Auto Send from One-Time Send after the first successful send.";

        _autoSendFolderLabel.AutoSize = true;
        _autoSendFolderLabel.Location = new Point(40, 586);
        _autoSendFolderLabel.Text = "Watch folder";

        _autoSendFolderTextBox.Location = new Point(280, 582);
        _autoSendFolderTextBox.Size = new Size(360, 23);

        _browseAutoSendFolderButton.Text = "Browse…";
        _browseAutoSendFolderButton.Location = new Point(652, 580);
        _browseAutoSendFolderButton.Size = new Size(100, 28);

        _saveAutoSendFolderButton.Text = "Save folder";
        _saveAutoSendFolderButton.Location = new Point(40, 618);
        _saveAutoSendFolderButton.Size = new Size(110, 28);

        _stopAutoSendButton.Text = "Turn off";
        _stopAutoSendButton.Location = new Point(160, 618);
        _stopAutoSendButton.Size = new Size(100, 28);

        _resumeAutoSendButton.Text = "Turn on";
        _resumeAutoSendButton.Location = new Point(270, 618);
        _resumeAutoSendButton.Size = new Size(100, 28);

        _masterAutoImportStatusLabel.AutoSize = true;
        _masterAutoImportStatusLabel.Location = new Point(40, 666);
        _masterAutoImportStatusLabel.Text = "Master Auto Import: not configured";

        _masterAutoImportFolderLabel.AutoSize = true;
        _masterAutoImportFolderLabel.Location = new Point(40, 698);
        _masterAutoImportFolderLabel.Text = "Master watch folder";

        _masterAutoImportFolderTextBox.Location = new Point(280, 694);
        _masterAutoImportFolderTextBox.Size = new Size(360, 23);

        _browseMasterAutoImportFolderButton.Text = "Browse…";
        _browseMasterAutoImportFolderButton.Location = new Point(652, 692);
        _browseMasterAutoImportFolderButton.Size = new Size(100, 28);

        _saveMasterAutoImportFolderButton.Text = "Save folder";
        _saveMasterAutoImportFolderButton.Location = new Point(40, 730);
        _saveMasterAutoImportFolderButton.Size = new Size(110, 28);

        _stopMasterAutoImportButton.Text = "Turn off";
        _stopMasterAutoImportButton.Location = new Point(160, 730);
        _stopMasterAutoImportButton.Size = new Size(100, 28);

        _resumeMasterAutoImportButton.Text = "Turn on";
        _resumeMasterAutoImportButton.Location = new Point(270, 730);
        _resumeMasterAutoImportButton.Size = new Size(100, 28);

        _renewalAutoImportStatusLabel.AutoSize = true;
        _renewalAutoImportStatusLabel.Location = new Point(40, 778);
        _renewalAutoImportStatusLabel.Text = "Renewal Auto Import: not configured";

        _renewalAutoImportFolderLabel.AutoSize = true;
        _renewalAutoImportFolderLabel.Location = new Point(40, 810);
        _renewalAutoImportFolderLabel.Text = "Renewal watch folder";

        _renewalAutoImportFolderTextBox.Location = new Point(280, 806);
        _renewalAutoImportFolderTextBox.Size = new Size(360, 23);

        _browseRenewalAutoImportFolderButton.Text = "Browse…";
        _browseRenewalAutoImportFolderButton.Location = new Point(652, 804);
        _browseRenewalAutoImportFolderButton.Size = new Size(100, 28);

        _saveRenewalAutoImportFolderButton.Text = "Save folder";
        _saveRenewalAutoImportFolderButton.Location = new Point(40, 842);
        _saveRenewalAutoImportFolderButton.Size = new Size(110, 28);

        _stopRenewalAutoImportButton.Text = "Turn off";
        _stopRenewalAutoImportButton.Location = new Point(160, 842);
        _stopRenewalAutoImportButton.Size = new Size(100, 28);

        _resumeRenewalAutoImportButton.Text = "Turn on";
        _resumeRenewalAutoImportButton.Location = new Point(270, 842);
        _resumeRenewalAutoImportButton.Size = new Size(100, 28);

        _updatesSectionLabel.AutoSize = true;
        _updatesSectionLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        _updatesSectionLabel.Location = new Point(40, 898);
        _updatesSectionLabel.Text = "Updates";

        _currentAppVersionLabel.AutoSize = true;
        _currentAppVersionLabel.Location = new Point(40, 934);
        _currentAppVersionLabel.Text = "Current version: —";

        _updateStatusLabel.AutoSize = true;
        _updateStatusLabel.Location = new Point(40, 962);
        _updateStatusLabel.Text = "Updates have not been checked yet.";

        _checkForUpdatesAutomaticallyCheckBox.AutoSize = true;
        _checkForUpdatesAutomaticallyCheckBox.Location = new Point(40, 994);
        _checkForUpdatesAutomaticallyCheckBox.Text = "Check for updates automatically";

        _saveAutoCheckButton.Text = "Apply";
        _saveAutoCheckButton.Location = new Point(300, 988);
        _saveAutoCheckButton.Size = new Size(90, 28);

        _checkForUpdatesButton.Text = "Check for updates";
        _checkForUpdatesButton.Location = new Point(40, 1030);
        _checkForUpdatesButton.Size = new Size(150, 32);

        _applyUpdateButton.Text = "Update now";
        _applyUpdateButton.Location = new Point(200, 1030);
        _applyUpdateButton.Size = new Size(120, 32);

        _launchSectionLabel.AutoSize = true;
        _launchSectionLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        _launchSectionLabel.Location = new Point(40, 1088);
        _launchSectionLabel.Text = "Launch options";

        _startOnWindowsSignInCheckBox.AutoSize = true;
        _startOnWindowsSignInCheckBox.Location = new Point(40, 1124);
        _startOnWindowsSignInCheckBox.Text = "Start FlowDesk Desktop when I sign in to Windows";

        _saveAutoStartButton.Text = "Apply auto-start";
        _saveAutoStartButton.Location = new Point(420, 1118);
        _saveAutoStartButton.Size = new Size(140, 32);

        _desktopShortcutStatusLabel.AutoSize = true;
        _desktopShortcutStatusLabel.Location = new Point(40, 1164);
        _desktopShortcutStatusLabel.Text = "Desktop shortcut: not created";

        _createDesktopShortcutButton.Text = "Create desktop shortcut";
        _createDesktopShortcutButton.Location = new Point(40, 1196);
        _createDesktopShortcutButton.Size = new Size(180, 32);

        _saveButton.Text = "Save";
        _saveButton.Location = new Point(40, 1248);
        _saveButton.Size = new Size(120, 32);

        _statusLabel.Location = new Point(40, 1296);
        _statusLabel.Size = new Size(720, 40);
        _statusLabel.ForeColor = Color.FromArgb(30, 90, 50);

        _errorLabel.Location = new Point(40, 1344);
        _errorLabel.Size = new Size(720, 40);
        _errorLabel.ForeColor = Color.Firebrick;

        _busyProgressBar.Location = new Point(40, 1392);
        _busyProgressBar.Size = new Size(240, 16);
        _busyProgressBar.Style = ProgressBarStyle.Marquee;
        _busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(_contentPanel);
        Name = "SystemSettingsView";
        Size = new Size(960, 860);
        _contentPanel.ResumeLayout(false);
        _contentPanel.PerformLayout();
        ResumeLayout(false);
    }
}
