/*
 * Runs an import wizard as a WinForms user control. It turns an ImportViewModel's state into
 * visible panels, buttons and a preview grid, and sends user actions back to the view model's
 * commands. The constructor builds the controls, WireViewModel then attaches handlers and
 * bindings, and OnNavigatedTo later loads the labels and redraws everything. Most later redraws
 * come from OnViewModelPropertyChanged, which maps each changed property name to the controls that
 * read it. Mapping rows are built at runtime, one label and one combo per mapping, and each combo
 * writes the chosen header back to the mapping item held in its Tag. Two suppress flags keep
 * changes made in code to the radios and combos from being treated as user input.
 */
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// As an IDefaultActionView it exposes DefaultAction, which changes with the current wizard step;
/// UpdateCommandButtons reapplies it whenever the buttons change.
/// </summary>
public class ImportView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly ImportViewModel _viewModel;
    /// <summary>
    /// Set once ConfigurePreviewGrid has built the columns, so any later call leaves the existing
    /// columns in place.
    /// </summary>
    private bool _previewGridConfigured;
    /// <summary>
    /// True while the view itself sets the mode radios. Their CheckedChanged handlers then return
    /// early, so syncing from the view model neither writes SelectedMode back nor rebuilds the
    /// mapping panel a second time.
    /// </summary>
    private bool _suppressModeEvents;
    /// <summary>
    /// True while mapping combos are filled or reselected in code, so
    /// OnMappingComboSelectedIndexChanged does not overwrite SelectedHeader with intermediate
    /// selections.
    /// </summary>
    private bool _suppressMappingEvents;
    /// <summary>
    /// Key of the last built mapping layout: the mode, the field names and the header choices
    /// joined by '|'. When a non-forced refresh finds the same key, it only resyncs selections and
    /// keeps the controls.
    /// </summary>
    private string? _mappingLayoutKey;
    private System.ComponentModel.IContainer? components = null;
    private Label titleLabel;
    private Label stepLabel;
    private Panel modePanel;
    private RadioButton masterModeRadio;
    private RadioButton renewalModeRadio;
    private Label modeHelpLabel;
    private Panel filePanel;
    private Label filePathLabel;
    private Button browseButton;
    private Button downloadSampleButton;
    private Label fileHelpLabel;
    private CheckBox autoImportCheckBox;
    private Button watchFolderBrowseButton;
    private Label watchFolderPathLabel;
    private Label autoImportStatusLabel;
    private Button stopAutoImportButton;
    private Button resumeAutoImportButton;
    private Panel mappingPanel;
    private Panel mappingScrollPanel;
    private Label mappingHelpLabel;
    private Panel previewPanel;
    private Label previewCountsLabel;
    private CheckBox errorsOnlyCheckBox;
    private DataGridView previewGrid;
    private Panel summaryPanel;
    private Label summaryLabel;
    private TextBox summaryErrorsTextBox;
    private Button backButton;
    private Button nextButton;
    private Button applyButton;
    private Button restartButton;
    private Label errorLabel;
    private Label statusLabel;
    private ProgressBar busyProgressBar;

    /// <summary>
    /// The order matters: the controls must exist before WireViewModel attaches handlers and
    /// bindings to them, and tab order is applied last, once every control is in place.
    /// </summary>
    public ImportView(ImportViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    /// <summary>
    /// The preview step offers Apply and the summary step offers Start over; every other step falls
    /// back to Next.
    /// </summary>
    public IButtonControl? DefaultAction =>
        _viewModel.IsPreviewStep
            ? applyButton
            : _viewModel.IsSummaryStep
                ? restartButton
                : nextButton;

    /// <summary>
    /// The task is discarded, so navigation returns before the chrome labels have loaded.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        _ = ApplyChromeAndShowAsync();
    }

    private async Task ApplyChromeAndShowAsync()
    {
        await _viewModel.ApplyChromeAsync();
        // The control may be disposed while ApplyChromeAsync is pending. Touching its controls
        // after that would throw, so the refresh is skipped.
        if (IsDisposed)
        {
            return;
        }

        ApplyChromeToControls();
        ApplyStepVisibility();
        RefreshMappingPanel(force: true);
        RefreshAutoImportUi();
    }

    private void ApplyChromeToControls()
    {
        masterModeRadio.Text = _viewModel.MasterModeLabel;
        renewalModeRadio.Text = _viewModel.RenewalModeLabel;
        // Looked up by Name, which ConfigurePreviewGrid sets only on the reference and start-date
        // columns. The null checks cover a grid that lacks them.
        var referenceColumn = previewGrid.Columns["ReferenceNumber"];
        if (referenceColumn is not null)
        {
            referenceColumn.HeaderText = _viewModel.PreviewReferenceHeader;
        }

        var startDateColumn = previewGrid.Columns["StartDate"];
        if (startDateColumn is not null)
        {
            startDateColumn.HeaderText = _viewModel.PreviewStartDateHeader;
        }
    }

    private void WireViewModel()
    {
        // The radios take the view model's mode before their handlers are attached below.
        _suppressModeEvents = true;
        masterModeRadio.Checked = _viewModel.SelectedMode == LicImportMode.Master;
        renewalModeRadio.Checked = _viewModel.SelectedMode == LicImportMode.Renewal;
        _suppressModeEvents = false;

        masterModeRadio.CheckedChanged += (_, _) =>
        {
            // CheckedChanged fires on both the radio turning on and the one turning off. Only the
            // radio turning on acts, so a single click writes SelectedMode once.
            if (_suppressModeEvents || !masterModeRadio.Checked)
            {
                return;
            }

            _viewModel.SelectedMode = LicImportMode.Master;
            RefreshMappingPanel(force: true);
        };
        renewalModeRadio.CheckedChanged += (_, _) =>
        {
            if (_suppressModeEvents || !renewalModeRadio.Checked)
            {
                return;
            }

            _viewModel.SelectedMode = LicImportMode.Renewal;
            RefreshMappingPanel(force: true);
        };
        browseButton.Click += async (_, _) => await BrowseForFileAsync();
        downloadSampleButton.Click += async (_, _) => await DownloadSampleFileAsync();
        watchFolderBrowseButton.Click += (_, _) => BrowseForWatchFolder();
        // The checkbox state goes to the view model first, then the redraw enables or disables the
        // watch-folder controls to match.
        autoImportCheckBox.CheckedChanged += (_, _) =>
        {
            _viewModel.AutoImportFromFolder = autoImportCheckBox.Checked;
            RefreshAutoImportUi();
        };
        stopAutoImportButton.Click += async (_, _) =>
        {
            await _viewModel.StopAutoImportCommand.ExecuteAsync(null);
            RefreshAutoImportUi();
        };
        resumeAutoImportButton.Click += async (_, _) =>
        {
            await _viewModel.ResumeAutoImportCommand.ExecuteAsync(null);
            RefreshAutoImportUi();
        };
        backButton.Click += (_, _) => _viewModel.GoBackCommand.Execute(null);
        // Combo selections are committed first so GoNext sees the current mapping. When the step
        // becomes preview, the grid is rebound to the freshly built PreviewRows.
        nextButton.Click += async (_, _) =>
        {
            CommitMappingSelections();
            await _viewModel.GoNextCommand.ExecuteAsync(null);
            if (_viewModel.IsPreviewStep)
            {
                WinFormsViewBinding.ResetGridDataSource(previewGrid, _viewModel.PreviewRows);
            }

            UpdateCommandButtons();
        };
        applyButton.Click += async (_, _) =>
        {
            await _viewModel.ApplyCommand.ExecuteAsync(null);
            UpdateCommandButtons();
        };
        // Changes in command availability update the buttons' enabled state directly, without
        // waiting for a property change.
        _viewModel.GoNextCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.GoBackCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        _viewModel.ApplyCommand.CanExecuteChanged += (_, _) => UpdateCommandButtons();
        // After the restart, the master radio is checked under suppression so its handler stays
        // silent. Panels and mapping rows are then redrawn for the reset state.
        restartButton.Click += async (_, _) =>
        {
            await _viewModel.RestartCommand.ExecuteAsync(null);
            _suppressModeEvents = true;
            masterModeRadio.Checked = true;
            _suppressModeEvents = false;
            ApplyStepVisibility();
            RefreshMappingPanel(force: true);
        };

        // Columns are defined before any data source is attached, because AutoGenerateColumns is
        // turned off inside this call.
        ConfigurePreviewGrid();

        // With OnPropertyChanged, ErrorsOnly updates as soon as the box is toggled.
        // OnViewModelPropertyChanged then rebinds the grid while on the preview step.
        errorsOnlyCheckBox.DataBindings.Add("Checked", _viewModel, nameof(ImportViewModel.ErrorsOnly), false, DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage, nameof(ImportViewModel.ErrorMessage), nameof(ImportViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(statusLabel, _viewModel, () => _viewModel.StatusMessage, () => _viewModel.HasStatusMessage, nameof(ImportViewModel.StatusMessage), nameof(ImportViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(ImportViewModel.IsBusy));
        // Every later property change is routed through OnViewModelPropertyChanged. The direct
        // calls below set the initial state.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Adding, removing or replacing mappings forces a full rebuild of the combo rows.
        _viewModel.ColumnMappings.CollectionChanged += (_, _) => RefreshMappingPanel(force: true);
        ApplyStepVisibility();
        UpdateCommandButtons();
    }

    /// <summary>
    /// A null PropertyName stands for every property and enters each branch below. Each branch
    /// lists only the properties its controls read, so a change to any other property causes no
    /// redraw there.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(ImportViewModel.CurrentStep) or nameof(ImportViewModel.IsModeStep)
            or nameof(ImportViewModel.IsFileStep) or nameof(ImportViewModel.IsMappingStep) or nameof(ImportViewModel.IsPreviewStep) or nameof(ImportViewModel.IsSummaryStep))
        {
            ApplyStepVisibility();
            // The is-pattern binds before &&, so this runs only on the mapping step and only when
            // the step itself changed. Because force is false, an unchanged layout keeps its
            // combos and only resyncs their selections.
            if (_viewModel.IsMappingStep && e.PropertyName is null or nameof(ImportViewModel.CurrentStep) or nameof(ImportViewModel.IsMappingStep))
            {
                RefreshMappingPanel(force: false);
            }
        }

        if (e.PropertyName is null or nameof(ImportViewModel.FilePath) or nameof(ImportViewModel.HasFilePath) or nameof(ImportViewModel.StatusMessage))
        {
            filePathLabel.Text = string.IsNullOrWhiteSpace(_viewModel.FilePath)
                ? "No file selected"
                : _viewModel.FilePath;
        }

        if (e.PropertyName is null
            or nameof(ImportViewModel.WatchFolderPath)
            or nameof(ImportViewModel.AutoImportFromFolder)
            or nameof(ImportViewModel.AutoImportCurrentlyEnabled)
            or nameof(ImportViewModel.SelectedMode))
        {
            RefreshAutoImportUi();
        }

        if (e.PropertyName is null or nameof(ImportViewModel.PreviewCreateCount) or nameof(ImportViewModel.PreviewUpdateCount)
            or nameof(ImportViewModel.PreviewErrorCount) or nameof(ImportViewModel.PreviewValidCount)
            or nameof(ImportViewModel.PreviewSummaryText) or nameof(ImportViewModel.PreviewDisplayedCount))
        {
            // A non-blank summary text from the view model wins. Otherwise a count line is built,
            // for example 'New 3, update 5, errors 1 (valid 7).'
            previewCountsLabel.Text = string.IsNullOrWhiteSpace(_viewModel.PreviewSummaryText)
                ? $"New {_viewModel.PreviewCreateCount}, update {_viewModel.PreviewUpdateCount}, " +
                  $"errors {_viewModel.PreviewErrorCount} (valid {_viewModel.PreviewValidCount})."
                : _viewModel.PreviewSummaryText;
        }

        if (e.PropertyName is null or nameof(ImportViewModel.SummaryCreated) or nameof(ImportViewModel.SummaryUpdated)
            or nameof(ImportViewModel.SummaryFailed) or nameof(ImportViewModel.SummaryErrorsText))
        {
            summaryLabel.Text = $"Created {_viewModel.SummaryCreated}, updated {_viewModel.SummaryUpdated}, failed {_viewModel.SummaryFailed}.";
            summaryErrorsTextBox.Text = _viewModel.SummaryErrorsText;
        }

        if (e.PropertyName is null or nameof(ImportViewModel.SelectedMode))
        {
            // The radios are set under suppression so their handlers do not push the same mode
            // back. The mapping panel is rebuilt because the field list depends on the mode.
            _suppressModeEvents = true;
            masterModeRadio.Checked = _viewModel.SelectedMode == LicImportMode.Master;
            renewalModeRadio.Checked = _viewModel.SelectedMode == LicImportMode.Renewal;
            _suppressModeEvents = false;
            RefreshMappingPanel(force: true);
        }

        if (e.PropertyName is null
            or nameof(ImportViewModel.IsBusy)
            or nameof(ImportViewModel.CurrentStep)
            or nameof(ImportViewModel.PreviewValidCount)
            or nameof(ImportViewModel.HasFilePath))
        {
            UpdateCommandButtons();
        }

        if (e.PropertyName is null
            or nameof(ImportViewModel.MasterModeLabel)
            or nameof(ImportViewModel.RenewalModeLabel)
            or nameof(ImportViewModel.PreviewReferenceHeader)
            or nameof(ImportViewModel.PreviewStartDateHeader))
        {
            ApplyChromeToControls();
        }

        // The && applies to the whole pattern: the grid is rebound on these names only while the
        // preview step is active.
        if (e.PropertyName is null or nameof(ImportViewModel.IsPreviewStep) or nameof(ImportViewModel.ErrorsOnly)
            && _viewModel.IsPreviewStep)
        {
            WinFormsViewBinding.ResetGridDataSource(previewGrid, _viewModel.PreviewRows);
        }
    }

    /// <summary>
    /// Cancelling the dialog leaves the current file and mappings untouched. After a file is
    /// chosen, the mapping panel is rebuilt because its header choices come from the new file.
    /// </summary>
    private async Task BrowseForFileAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = _viewModel.FileDialogTitle,
            Filter = "Spreadsheets (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        await _viewModel.SetFilePathAsync(dialog.FileName);
        RefreshMappingPanel(force: true);
        UpdateCommandButtons();
    }

    private void BrowseForWatchFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select folder to watch for new import files",
            UseDescriptionForTitle = true
        };

        // The saved folder is preselected only if it still exists on disk.
        if (!string.IsNullOrWhiteSpace(_viewModel.WatchFolderPath)
            && Directory.Exists(_viewModel.WatchFolderPath))
        {
            dialog.SelectedPath = _viewModel.WatchFolderPath;
        }

        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        _viewModel.WatchFolderPath = dialog.SelectedPath;
        RefreshAutoImportUi();
    }

    /// <summary>
    /// The checkbox is set only when it differs from the view model. Setting Checked raises
    /// CheckedChanged, which calls back into this method, and this guard stops that loop after one
    /// round.
    /// </summary>
    private void RefreshAutoImportUi()
    {
        if (autoImportCheckBox.Checked != _viewModel.AutoImportFromFolder)
        {
            autoImportCheckBox.Checked = _viewModel.AutoImportFromFolder;
        }

        // The folder controls follow the checkbox, while Stop and Resume follow
        // AutoImportCurrentlyEnabled. Resume appears only when auto-import is off and a watch
        // folder is set.
        watchFolderBrowseButton.Enabled = autoImportCheckBox.Checked;
        watchFolderPathLabel.Enabled = autoImportCheckBox.Checked;
        watchFolderPathLabel.Text = string.IsNullOrWhiteSpace(_viewModel.WatchFolderPath)
            ? "No watch folder selected"
            : _viewModel.WatchFolderPath;

        autoImportStatusLabel.Text = _viewModel.AutoImportCurrentlyEnabled
            ? "Auto Import is ON — watching folder for this import type."
            : "Auto Import is OFF for this import type.";

        stopAutoImportButton.Visible = _viewModel.AutoImportCurrentlyEnabled;
        resumeAutoImportButton.Visible = !_viewModel.AutoImportCurrentlyEnabled
            && !string.IsNullOrWhiteSpace(_viewModel.WatchFolderPath);
    }

    /// <summary>
    /// The sample content is built before the save dialog opens, and a cancelled dialog writes
    /// nothing. Any failure while building or writing clears the status and shows the exception
    /// message as the error.
    /// </summary>
    private async Task DownloadSampleFileAsync()
    {
        try
        {
            var (fileName, content) = await _viewModel.BuildSampleFileAsync();
            using var dialog = new SaveFileDialog
            {
                Title = "Save sample import file",
                Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = fileName,
                AddExtension = true,
                DefaultExt = "csv",
                OverwritePrompt = true
            };

            if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
            {
                return;
            }

            await File.WriteAllTextAsync(dialog.FileName, content);
            _viewModel.ErrorMessage = null;
            _viewModel.StatusMessage = $"Sample file saved: {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = null;
            _viewModel.ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Columns bind to the row objects through DataPropertyName. The FillWeights sum to 100, so
    /// under Fill mode the Customer column, at weight 18, gets 18 percent of the width. Only two
    /// columns get a Name, so ApplyChromeToControls can find them.
    /// </summary>
    private void ConfigurePreviewGrid()
    {
        if (_previewGridConfigured)
        {
            return;
        }

        // With AutoGenerateColumns off, the grid shows only the seven columns below instead of one
        // column per property of the row type.
        previewGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(previewGrid);
        previewGrid.Columns.Clear();
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "RowNumber", HeaderText = "Row", FillWeight = 8 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Action", HeaderText = "Action", FillWeight = 12 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReferenceNumber", DataPropertyName = "PolicyNumber", HeaderText = "Reference", FillWeight = 16 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CustomerName", HeaderText = "Customer", FillWeight = 18 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "MobileNumber", HeaderText = "Mobile", FillWeight = 14 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "StartDate", DataPropertyName = "RenewingOn", HeaderText = "Renewing on", FillWeight = 14 });
        previewGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ErrorMessage", HeaderText = "Error", FillWeight = 18 });
        _previewGridConfigured = true;
    }

    /// <summary>
    /// Example key for Renewal mode with fields A and B and a file header Name: 'Renewal|A|B|(Not
    /// mapped)|Name'. If the refresh is not forced, the key is unchanged and controls exist, only
    /// the selections are resynced. Otherwise every row is recreated.
    /// </summary>
    private void RefreshMappingPanel(bool force)
    {
        var headerChoices = BuildHeaderChoices();
        var layoutKey = string.Join(
            "|",
            new[] { _viewModel.SelectedMode.ToString() }
                .Concat(_viewModel.ColumnMappings.Select(m => m.Field))
                .Concat(headerChoices));

        // The Controls.Count check makes an empty panel rebuild even when the key matches.
        if (!force && layoutKey == _mappingLayoutKey && mappingScrollPanel.Controls.Count > 0)
        {
            SyncMappingComboSelections(headerChoices);
            return;
        }

        _mappingLayoutKey = layoutKey;
        mappingScrollPanel.SuspendLayout();
        mappingScrollPanel.Controls.Clear();
        // Each mapping takes a 32-pixel row. The label at x 0 sits 4 pixels lower to line up with
        // the combo at x 268, so the third mapping starts at y 64.
        var y = 0;
        // The finally block clears the flag and resumes layout even if building a row throws.
        _suppressMappingEvents = true;

        try
        {
            foreach (var mapping in _viewModel.ColumnMappings)
            {
                var label = new Label
                {
                    Text = mapping.DisplayName,
                    AutoSize = false,
                    Location = new Point(0, y + 4),
                    Size = new Size(260, 24),
                    TextAlign = ContentAlignment.MiddleLeft
                };

                // Tag holds the mapping item, so the handlers can write the selection back without
                // looking up an index.
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    FlatStyle = FlatStyle.System,
                    Location = new Point(268, y),
                    Size = new Size(360, 28),
                    Tag = mapping,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };

                // Every combo gets the same list, with '(Not mapped)' first at index 0.
                combo.Items.AddRange(headerChoices.Cast<object>().ToArray());
                SelectHeaderInCombo(combo, mapping.SelectedHeader, headerChoices);
                // The handler is attached after the initial selection is set, so that selection is
                // not written back.
                combo.SelectedIndexChanged += OnMappingComboSelectedIndexChanged;

                mappingScrollPanel.Controls.Add(label);
                mappingScrollPanel.Controls.Add(combo);
                y += 32;
            }
        }
        finally
        {
            _suppressMappingEvents = false;
            mappingScrollPanel.ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// Reselects each combo from its mapping's SelectedHeader without recreating any controls.
    /// Labels, and any combo without a mapping Tag, are skipped.
    /// </summary>
    private void SyncMappingComboSelections(IReadOnlyList<string> headerChoices)
    {
        _suppressMappingEvents = true;
        try
        {
            foreach (Control control in mappingScrollPanel.Controls)
            {
                if (control is not ComboBox combo || combo.Tag is not ImportColumnMappingItem mapping)
                {
                    continue;
                }

                SelectHeaderInCombo(combo, mapping.SelectedHeader, headerChoices);
            }
        }
        finally
        {
            _suppressMappingEvents = false;
        }
    }

    private void OnMappingComboSelectedIndexChanged(object? sender, EventArgs e)
    {
        // Ignores changes made in code and any sender that is not a mapping combo.
        if (_suppressMappingEvents
            || sender is not ComboBox combo
            || combo.Tag is not ImportColumnMappingItem mapping)
        {
            return;
        }

        // A null selection is stored as '(Not mapped)'.
        mapping.SelectedHeader = combo.SelectedItem as string ?? "(Not mapped)";
    }

    /// <summary>
    /// Writes every combo's current selection to its mapping without checking the flags, so
    /// selections made while events were suppressed are still saved.
    /// </summary>
    private void CommitMappingSelections()
    {
        foreach (Control control in mappingScrollPanel.Controls)
        {
            if (control is not ComboBox combo || combo.Tag is not ImportColumnMappingItem mapping)
            {
                continue;
            }

            mapping.SelectedHeader = combo.SelectedItem as string ?? "(Not mapped)";
        }
    }

    /// <summary>
    /// Builds '(Not mapped)' first, then the file headers in their original order, dropping blank
    /// headers and case-insensitive duplicates. For example, the headers 'Name', 'name' and '' give
    /// ['(Not mapped)', 'Name'].
    /// </summary>
    private List<string> BuildHeaderChoices()
    {
        var choices = new List<string> { "(Not mapped)" };
        foreach (var header in _viewModel.FileHeaders)
        {
            if (!string.IsNullOrWhiteSpace(header)
                && !choices.Contains(header, StringComparer.OrdinalIgnoreCase))
            {
                choices.Add(header);
            }
        }

        return choices;
    }

    /// <summary>
    /// Matches the stored header to the exact spelling in headerChoices, ignoring case, so 'NAME'
    /// selects 'Name'. A blank, unknown or '(Not mapped)' value selects '(Not mapped)', and if that
    /// text is missing from the combo, index 0 is used.
    /// </summary>
    private static void SelectHeaderInCombo(ComboBox combo, string? selected, IReadOnlyList<string> headerChoices)
    {
        var allowed = "(Not mapped)";
        if (!string.IsNullOrWhiteSpace(selected) && selected != "(Not mapped)")
        {
            allowed = headerChoices.FirstOrDefault(choice =>
                string.Equals(choice, selected, StringComparison.OrdinalIgnoreCase))
                ?? "(Not mapped)";
        }

        var index = combo.Items.IndexOf(allowed);
        combo.SelectedIndex = index >= 0 ? index : 0;
    }

    /// <summary>
    /// The mode and file panels share the setup step and show together. Mapping, preview and
    /// summary occupy the same area, so visibility alone decides which one is seen.
    /// </summary>
    private void ApplyStepVisibility()
    {
        var inSetup = _viewModel.IsFileStep || _viewModel.IsModeStep;
        modePanel.Visible = inSetup;
        filePanel.Visible = inSetup;
        mappingPanel.Visible = _viewModel.IsMappingStep;
        previewPanel.Visible = _viewModel.IsPreviewStep;
        summaryPanel.Visible = _viewModel.IsSummaryStep;
        // Any other step value keeps the current label text.
        stepLabel.Text = _viewModel.CurrentStep switch
        {
            ImportWizardStep.Mode or ImportWizardStep.File => "Step 1 of 3 — File",
            ImportWizardStep.Mapping => "Step 1 of 3 — Column matching",
            ImportWizardStep.Preview => "Step 2 of 3 — Preview",
            ImportWizardStep.Summary => "Step 3 of 3 — Done",
            _ => stepLabel.Text
        };
    }

    /// <summary>
    /// Next shows on the mode, file and mapping steps and reads 'Preview' on the mapping step.
    /// Start over shows on both the preview and summary steps. DefaultActionBinder runs last, after
    /// all visibility changes.
    /// </summary>
    private void UpdateCommandButtons()
    {
        backButton.Enabled = _viewModel.GoBackCommand.CanExecute(null);
        nextButton.Enabled = _viewModel.GoNextCommand.CanExecute(null);
        nextButton.Visible = _viewModel.CurrentStep is ImportWizardStep.Mode or ImportWizardStep.File or ImportWizardStep.Mapping;
        applyButton.Visible = _viewModel.IsPreviewStep;
        applyButton.Enabled = _viewModel.ApplyCommand.CanExecute(null);
        restartButton.Visible = _viewModel.IsSummaryStep || _viewModel.IsPreviewStep;
        nextButton.Text = _viewModel.IsMappingStep ? "Preview" : "Next";
        DefaultActionBinder.Apply(this);
    }

    /// <summary>
    /// The components container is disposed only when disposing is true; child controls are then
    /// disposed by base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Creates all the fixed controls. The mode and file panels stack at y 84 and y 210, while the
    /// mapping, preview and summary panels share y 84 and a size of 680 by 360. Layout is
    /// suspended, and the grid is wrapped in BeginInit/EndInit, so all properties are applied in a
    /// single pass.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new Label();
        stepLabel = new Label();
        modePanel = new Panel();
        filePanel = new Panel();
        mappingPanel = new Panel();
        previewPanel = new Panel();
        summaryPanel = new Panel();
        masterModeRadio = new RadioButton();
        renewalModeRadio = new RadioButton();
        modeHelpLabel = new Label();
        filePathLabel = new Label();
        browseButton = new Button();
        downloadSampleButton = new Button();
        fileHelpLabel = new Label();
        autoImportCheckBox = new CheckBox();
        watchFolderBrowseButton = new Button();
        watchFolderPathLabel = new Label();
        autoImportStatusLabel = new Label();
        stopAutoImportButton = new Button();
        resumeAutoImportButton = new Button();
        mappingScrollPanel = new Panel();
        mappingHelpLabel = new Label();
        previewCountsLabel = new Label();
        errorsOnlyCheckBox = new CheckBox();
        previewGrid = new DataGridView();
        summaryLabel = new Label();
        summaryErrorsTextBox = new TextBox();
        backButton = new Button();
        nextButton = new Button();
        applyButton = new Button();
        restartButton = new Button();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();
        ((System.ComponentModel.ISupportInitialize)previewGrid).BeginInit();
        modePanel.SuspendLayout();
        filePanel.SuspendLayout();
        mappingPanel.SuspendLayout();
        previewPanel.SuspendLayout();
        summaryPanel.SuspendLayout();
        SuspendLayout();
        titleLabel.Text = "Import";
        titleLabel.Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 20);
        stepLabel.Text = "Step 1 of 3 — File";
        stepLabel.ForeColor = SystemColors.GrayText;
        stepLabel.AutoSize = true;
        stepLabel.Location = new Point(24, 52);
        modePanel.Location = new Point(24, 84);
        modePanel.Size = new Size(680, 120);
        modePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        masterModeRadio.Text = "First import — add or replace the full book";
        masterModeRadio.AutoSize = true;
        masterModeRadio.Location = new Point(0, 8);
        masterModeRadio.Checked = true;
        renewalModeRadio.Text = "Monthly update — create missing items and refresh due dates";
        renewalModeRadio.AutoSize = true;
        renewalModeRadio.Location = new Point(0, 40);
        modeHelpLabel.Text = "First import vs monthly updates. Columns are matched automatically when possible.";
        modeHelpLabel.ForeColor = SystemColors.GrayText;
        modeHelpLabel.AutoSize = true;
        modeHelpLabel.Location = new Point(0, 80);
        modePanel.Controls.AddRange(new Control[] { modeHelpLabel, renewalModeRadio, masterModeRadio });
        filePanel.Location = new Point(24, 210);
        filePanel.Size = new Size(680, 250);
        filePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        filePanel.Visible = true;
        browseButton.Text = "Browse\u2026";
        browseButton.Location = new Point(0, 8);
        browseButton.Size = new Size(100, 28);
        downloadSampleButton.Text = "Download sample\u2026";
        downloadSampleButton.Location = new Point(108, 8);
        downloadSampleButton.Size = new Size(140, 28);
        filePathLabel.Text = "No file selected";
        filePathLabel.AutoSize = true;
        filePathLabel.Location = new Point(256, 14);
        fileHelpLabel.Text = "Select an .xlsx or .csv file, or download a sample for the selected import type.";
        fileHelpLabel.ForeColor = SystemColors.GrayText;
        fileHelpLabel.AutoSize = true;
        fileHelpLabel.Location = new Point(0, 52);
        autoImportCheckBox.Text = "Auto-import new files from a folder (same columns)";
        autoImportCheckBox.AutoSize = true;
        autoImportCheckBox.Location = new Point(0, 84);
        watchFolderBrowseButton.Text = "Watch folder\u2026";
        watchFolderBrowseButton.Location = new Point(0, 116);
        watchFolderBrowseButton.Size = new Size(120, 28);
        watchFolderPathLabel.Text = "No watch folder selected";
        watchFolderPathLabel.AutoSize = true;
        watchFolderPathLabel.Location = new Point(132, 122);
        autoImportStatusLabel.Text = "Auto Import is OFF for this import type.";
        autoImportStatusLabel.ForeColor = SystemColors.GrayText;
        autoImportStatusLabel.AutoSize = true;
        autoImportStatusLabel.Location = new Point(0, 156);
        stopAutoImportButton.Text = "Stop Auto Import";
        stopAutoImportButton.Location = new Point(0, 184);
        stopAutoImportButton.Size = new Size(140, 28);
        stopAutoImportButton.Visible = false;
        resumeAutoImportButton.Text = "Resume Auto Import";
        resumeAutoImportButton.Location = new Point(148, 184);
        resumeAutoImportButton.Size = new Size(150, 28);
        resumeAutoImportButton.Visible = false;
        filePanel.Controls.AddRange(new Control[] {
            resumeAutoImportButton, stopAutoImportButton, autoImportStatusLabel,
            watchFolderPathLabel, watchFolderBrowseButton, autoImportCheckBox,
            fileHelpLabel, filePathLabel, downloadSampleButton, browseButton
        });
        mappingPanel.Location = new Point(24, 84);
        mappingPanel.Size = new Size(680, 360);
        mappingPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        mappingPanel.Visible = false;
        mappingHelpLabel.Text = "Some required columns could not be matched automatically. Map each field below, then continue.";
        mappingHelpLabel.ForeColor = SystemColors.GrayText;
        mappingHelpLabel.AutoSize = true;
        mappingHelpLabel.Location = new Point(0, 0);
        mappingScrollPanel.Location = new Point(0, 28);
        mappingScrollPanel.Size = new Size(680, 320);
        mappingScrollPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        mappingScrollPanel.AutoScroll = true;
        mappingPanel.Controls.AddRange(new Control[] { mappingScrollPanel, mappingHelpLabel });
        previewPanel.Location = new Point(24, 84);
        previewPanel.Size = new Size(680, 360);
        previewPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        previewPanel.Visible = false;
        previewCountsLabel.Text = "Preview";
        previewCountsLabel.AutoSize = true;
        previewCountsLabel.Location = new Point(0, 0);
        errorsOnlyCheckBox.Text = "Errors only";
        errorsOnlyCheckBox.AutoSize = true;
        errorsOnlyCheckBox.Location = new Point(520, 0);
        previewGrid.Location = new Point(0, 28);
        previewGrid.Size = new Size(680, 320);
        previewGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        previewGrid.AllowUserToAddRows = false;
        previewGrid.AllowUserToDeleteRows = false;
        previewGrid.ReadOnly = true;
        previewGrid.RowHeadersVisible = false;
        previewGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        previewGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        previewGrid.MultiSelect = false;
        previewPanel.Controls.AddRange(new Control[] { previewGrid, errorsOnlyCheckBox, previewCountsLabel });
        summaryPanel.Location = new Point(24, 84);
        summaryPanel.Size = new Size(680, 360);
        summaryPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        summaryPanel.Visible = false;
        summaryLabel.Text = "Import complete";
        summaryLabel.AutoSize = true;
        summaryLabel.Location = new Point(0, 0);
        summaryErrorsTextBox.Location = new Point(0, 40);
        summaryErrorsTextBox.Size = new Size(680, 300);
        summaryErrorsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        summaryErrorsTextBox.Multiline = true;
        summaryErrorsTextBox.ReadOnly = true;
        summaryErrorsTextBox.ScrollBars = ScrollBars.Vertical;
        summaryPanel.Controls.AddRange(new Control[] { summaryErrorsTextBox, summaryLabel });
        backButton.Text = "Back";
        backButton.Location = new Point(24, 480);
        backButton.Size = new Size(90, 28);
        backButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        nextButton.Text = "Next";
        nextButton.Location = new Point(126, 480);
        nextButton.Size = new Size(90, 28);
        nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        applyButton.Text = "Apply import";
        applyButton.Location = new Point(228, 480);
        applyButton.Size = new Size(110, 28);
        applyButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        applyButton.Visible = false;
        restartButton.Text = "Start over";
        restartButton.Location = new Point(350, 480);
        restartButton.Size = new Size(100, 28);
        restartButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        restartButton.Visible = false;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new Point(24, 520);
        errorLabel.Visible = false;
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        statusLabel.ForeColor = SystemColors.GrayText;
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(24, 540);
        statusLabel.Visible = false;
        statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        busyProgressBar.Location = new Point(24, 564);
        busyProgressBar.Size = new Size(220, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;
        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.AddRange(new Control[] {
            busyProgressBar, statusLabel, errorLabel, restartButton, applyButton, nextButton, backButton,
            summaryPanel, previewPanel, mappingPanel, filePanel, modePanel, stepLabel, titleLabel
        });
        Name = "ImportView";
        Size = new Size(740, 600);
        ((System.ComponentModel.ISupportInitialize)previewGrid).EndInit();
        modePanel.ResumeLayout(false);
        modePanel.PerformLayout();
        filePanel.ResumeLayout(false);
        filePanel.PerformLayout();
        mappingPanel.ResumeLayout(false);
        mappingPanel.PerformLayout();
        previewPanel.ResumeLayout(false);
        previewPanel.PerformLayout();
        summaryPanel.ResumeLayout(false);
        summaryPanel.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
    #endregion
}
