/*
 * Runs a step-by-step import wizard. Choosing a file inspects it for headers and a suggested
 * mapping, and builds one mapping row per field the selected mode defines. Moving forward runs a
 * preview through the import service with the user's column choices, and Apply commits that stored
 * preview and shows the result counts. CurrentStep drives the step flags and which commands are
 * enabled. `_preview` is shared by Apply, the row filter and the summary text, so a file must be
 * inspected and previewed before Apply does anything. After a successful apply with Auto Import
 * ticked, folder watching is switched on with this file's extension, headers and mapping, and the
 * source file is moved into a "_processed" subfolder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Shared.Results;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.ViewModels;

public partial class ImportViewModel : ObservableObject
{
    /// <summary>
    /// Upper limit on how many preview rows are copied into PreviewRows. The preview summary text
    /// reports when more rows match than this.
    /// </summary>
    public const int PreviewRowCap = 50;
    /// <summary>
    /// Placeholder value for a mapping row with no header chosen. HasRequiredMappings and
    /// BuildColumnOverrides both treat it the same as a blank selection.
    /// </summary>
    public const string NotMappedLabel = "(Not mapped)";

    private readonly ILicImportService _importService;
    private readonly IImportWatchSettingsService _importWatchSettingsService;
    private readonly IModuleUiVocabulary _vocabulary;
    private readonly IExceptionManager _exceptionManager;
    /// <summary>
    /// Last successful preview result. ApplyAsync sends exactly this object, so a new file or a
    /// restart clears it.
    /// </summary>
    private LicImportPreview? _preview;
    private LicImportApplyResult? _applyResult;
    /// <summary>
    /// Count of all preview rows before any filter or cap. The summary text uses it when ErrorsOnly
    /// is off.
    /// </summary>
    private int _previewTotalRowCount;

    /// <summary>
    /// A step change raises every Is*Step flag and re-evaluates the Next, Back and Apply commands,
    /// because all of them depend on the current step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModeStep))]
    [NotifyPropertyChangedFor(nameof(IsFileStep))]
    [NotifyPropertyChangedFor(nameof(IsMappingStep))]
    [NotifyPropertyChangedFor(nameof(IsPreviewStep))]
    [NotifyPropertyChangedFor(nameof(IsSummaryStep))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ImportWizardStep _currentStep;

    /// <summary>
    /// The mode decides which fields the mapping lists and which watch settings are loaded; see
    /// OnSelectedModeChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private LicImportMode _selectedMode;

    /// <summary>
    /// CanGoNext depends on HasFilePath, so a path change re-evaluates the Next command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilePath))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _filePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private int _previewCreateCount;

    [ObservableProperty]
    private int _previewUpdateCount;

    [ObservableProperty]
    private int _previewErrorCount;

    [ObservableProperty]
    private int _previewValidCount;

    [ObservableProperty]
    private bool _errorsOnly;

    [ObservableProperty]
    private int _previewDisplayedCount;

    [ObservableProperty]
    private string _previewSummaryText;

    [ObservableProperty]
    private int _summaryCreated;

    [ObservableProperty]
    private int _summaryUpdated;

    [ObservableProperty]
    private int _summaryFailed;

    [ObservableProperty]
    private string _summaryErrorsText;

    [ObservableProperty]
    private string _fileDialogTitle;

    [ObservableProperty]
    private string _previewReferenceHeader;

    [ObservableProperty]
    private string _previewStartDateHeader;

    [ObservableProperty]
    private string _masterModeLabel;

    [ObservableProperty]
    private string _renewalModeLabel;

    [ObservableProperty]
    private bool _autoImportFromFolder;

    [ObservableProperty]
    private string? _watchFolderPath;

    [ObservableProperty]
    private bool _autoImportCurrentlyEnabled;

    public ImportViewModel(
        ILicImportService importService,
        IImportWatchSettingsService importWatchSettingsService,
        IModuleUiVocabulary vocabulary,
        IExceptionManager exceptionManager)
    {
        _importService = importService;
        _importWatchSettingsService = importWatchSettingsService;
        _vocabulary = vocabulary;
        _exceptionManager = exceptionManager;
        // The wizard opens on the File step, not the Mode step, with Master as the default mode.
        _currentStep = ImportWizardStep.File;
        _selectedMode = LicImportMode.Master;
        _previewSummaryText = string.Empty;
        _summaryErrorsText = string.Empty;
        // These labels are placeholders until ApplyChromeAsync replaces them with module-specific
        // text.
        _fileDialogTitle = "Select import file";
        _previewReferenceHeader = "Reference";
        _previewStartDateHeader = "Renewing on";
        _masterModeLabel = "Master / onboarding (first-time or full book)";
        _renewalModeLabel = "Renewal / monthly file (create missing items, update due dates)";
        FileHeaders = new ObservableCollection<string>();
        ColumnMappings = new ObservableCollection<ImportColumnMappingItem>();
        PreviewRows = new ObservableCollection<ImportPreviewRowItem>();
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);

    public bool IsModeStep => CurrentStep == ImportWizardStep.Mode;

    public bool IsFileStep => CurrentStep == ImportWizardStep.File;

    public bool IsMappingStep => CurrentStep == ImportWizardStep.Mapping;

    public bool IsPreviewStep => CurrentStep == ImportWizardStep.Preview;

    public bool IsSummaryStep => CurrentStep == ImportWizardStep.Summary;

    public ObservableCollection<string> FileHeaders { get; }

    public ObservableCollection<ImportColumnMappingItem> ColumnMappings { get; }

    public ObservableCollection<ImportPreviewRowItem> PreviewRows { get; }

    public async Task ApplyChromeAsync()
    {
        // A null module type falls back to "LIC", so the labels and the dialog title always have a
        // module name to show.
        var moduleType = await _vocabulary.GetCurrentModuleTypeAsync().ConfigureAwait(true) ?? "LIC";
        var labels = await _vocabulary.GetCurrentVocabularyAsync().ConfigureAwait(true);
        var singular = GetLabel("WorkItemSingular", ModuleWorkItemCopy.SingularTitle(moduleType), labels);
        var plural = GetLabel("WorkItemPlural", "work items", labels);
        FileDialogTitle = $"Select {moduleType} import file";
        PreviewReferenceHeader = GetLabel("ReferenceNumber", "Reference", labels);
        PreviewStartDateHeader = GetLabel("StartDate", "Renewing on", labels);
        MasterModeLabel = $"First import — add or replace the full {singular.ToLowerInvariant()} book";
        // Only the "CA" module, compared case-insensitively, gets the "Monthly update" wording;
        // every other module gets "Monthly renewal".
        RenewalModeLabel = string.Equals(moduleType, "CA", System.StringComparison.OrdinalIgnoreCase)
            ? $"Monthly update — create missing {plural.ToLowerInvariant()} and refresh due dates"
            : $"Monthly renewal — create missing {plural.ToLowerInvariant()} and refresh due dates";
        // Watch settings for the current mode are loaded last, so the Auto Import controls show
        // the stored state when the page opens.
        await LoadWatchSettingsAsync().ConfigureAwait(true);
    }

    public async Task<(string FileName, string ContentType)> BuildSampleFileAsync()
    {
        var moduleType = await _vocabulary.GetCurrentModuleTypeAsync().ConfigureAwait(true) ?? "LIC";
        var labels = await _vocabulary.GetCurrentVocabularyAsync().ConfigureAwait(true);
        // The lambda does the same lookup as GetLabel: the vocabulary DisplayLabel if the key
        // exists, otherwise the fallback.
        return ImportSampleFileBuilder.Build(
            moduleType,
            SelectedMode,
            (key, fallback) => labels.TryGetValue(key, out var field) ? field.DisplayLabel : fallback);
    }

    public async Task SetFilePathAsync(string? path)
    {
        // All earlier file state is cleared before the new path is inspected, so old headers,
        // mappings or preview rows never stay on screen for a different file, or after the path is
        // cleared.
        FilePath = path;
        ErrorMessage = null;
        StatusMessage = null;
        FileHeaders.Clear();
        ColumnMappings.Clear();
        _preview = null;
        PreviewRows.Clear();

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var inspect = await _importService.InspectAsync(path).ConfigureAwait(true);
            if (inspect.IsFailure)
            {
                ErrorMessage = inspect.Error.Message;
                // Clearing FilePath on failure makes HasFilePath false, so Next stays disabled
                // until a file that can be read is chosen.
                FilePath = null;
                return;
            }

            foreach (var header in inspect.Value.Headers)
            {
                FileHeaders.Add(header);
            }

            // Mapping rows are built only after FileHeaders is filled, because the rebuild drops
            // any suggested header that is not among them.
            await RebuildColumnMappingsAsync(inspect.Value.SuggestedMapping).ConfigureAwait(true);
            StatusMessage = Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Import");
            FilePath = null;
        }
        finally
        {
            IsBusy = false;
            // IsBusy has no command notification attached, so Next is re-evaluated here once the
            // busy flag is cleared.
            GoNextCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task GoNextAsync()
    {
        ErrorMessage = null;

        switch (CurrentStep)
        {
            case ImportWizardStep.Mode:
            // The Mode and File steps share this path. When every required column is already
            // matched, the Mapping step is skipped and the preview runs straight away.
            case ImportWizardStep.File:
                if (!HasFilePath)
                {
                    ErrorMessage = "Select an Excel or CSV file to continue.";
                    return;
                }

                if (!HasRequiredMappings())
                {
                    // Incomplete required mappings send the user to the Mapping step instead of
                    // running a preview that would fail.
                    CurrentStep = ImportWizardStep.Mapping;
                    ErrorMessage = "Match the required columns marked with *, then continue.";
                    return;
                }

                await RunPreviewAsync().ConfigureAwait(true);
                break;

            case ImportWizardStep.Mapping:
                await RunPreviewAsync().ConfigureAwait(true);
                break;

            // Nothing moves forward from Preview; the next step is reached through Apply.
            // CanGoNext also returns false here.
            case ImportWizardStep.Preview:
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        ErrorMessage = null;
        CurrentStep = CurrentStep switch
        {
            ImportWizardStep.Mapping => ImportWizardStep.File,
            ImportWizardStep.Preview => HasRequiredMappings() ? ImportWizardStep.File : ImportWizardStep.Mapping,
            ImportWizardStep.Summary => ImportWizardStep.Preview,
            _ => CurrentStep
        };
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // Checked again here, beyond CanApply, because Apply needs the stored preview object
        // itself and not just the displayed count.
        if (_preview is null || _preview.ValidCount == 0)
        {
            ErrorMessage = "No valid rows to import.";
            return;
        }

        // Auto Import needs a watch folder, so this check happens before anything is written.
        if (AutoImportFromFolder && string.IsNullOrWhiteSpace(WatchFolderPath))
        {
            ErrorMessage = "Choose a folder for Auto Import.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await _importService.ApplyAsync(_preview).ConfigureAwait(true);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            _applyResult = result.Value;
            SummaryCreated = _applyResult.Created;
            SummaryUpdated = _applyResult.Updated;
            SummaryFailed = _applyResult.Failed;
            SummaryErrorsText = _applyResult.Errors.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, _applyResult.Errors);
            // The summary is shown before Auto Import is enabled. A failure while enabling it
            // therefore leaves the finished import visible and only changes the messages.
            CurrentStep = ImportWizardStep.Summary;
            StatusMessage = "Import completed.";

            if (AutoImportFromFolder)
            {
                await EnableWatchAfterApplyAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Import");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RestartAsync()
    {
        // Resets to the wizard's starting state. SetFilePathAsync(null) clears the file, headers,
        // mappings and preview rows, and the lines below zero the counts and summary.
        CurrentStep = ImportWizardStep.File;
        SelectedMode = LicImportMode.Master;
        await SetFilePathAsync(null).ConfigureAwait(true);
        StatusMessage = null;
        ErrorMessage = null;
        _preview = null;
        _applyResult = null;
        PreviewCreateCount = 0;
        PreviewUpdateCount = 0;
        PreviewErrorCount = 0;
        PreviewValidCount = 0;
        PreviewDisplayedCount = 0;
        PreviewSummaryText = string.Empty;
        // Setting ErrorsOnly runs OnErrorsOnlyChanged, which returns at once because `_preview` is
        // already null.
        ErrorsOnly = false;
        SummaryCreated = 0;
        SummaryUpdated = 0;
        SummaryFailed = 0;
        SummaryErrorsText = string.Empty;
    }

    public IReadOnlyDictionary<string, string?> BuildColumnOverrides()
    {
        // Keys are matched case-insensitively. Every mapping row gets an entry, and an unmapped
        // field maps to an empty string rather than being left out. For example, a "Email" row
        // left at "(Not mapped)" yields Email → "".
        var overrides = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ColumnMappings)
        {
            var selected = item.SelectedHeader;
            overrides[item.Field] = string.IsNullOrWhiteSpace(selected) || selected == NotMappedLabel
                ? string.Empty
                : selected;
        }

        return overrides;
    }

    private bool CanGoNext()
    {
        return CurrentStep switch
        {
            ImportWizardStep.Mode or ImportWizardStep.File => HasFilePath && !IsBusy,
            ImportWizardStep.Mapping => HasRequiredMappings() && !IsBusy,
            _ => false
        };
    }

    private bool CanGoBack() =>
        CurrentStep is ImportWizardStep.Mapping or ImportWizardStep.Preview or ImportWizardStep.Summary;

    private bool CanApply() =>
        CurrentStep == ImportWizardStep.Preview && PreviewValidCount > 0 && !IsBusy;

    /// <summary>
    /// Returns false when any required row is blank or "(Not mapped)". It also returns false when
    /// there are no mapping rows at all, even though no required row then fails.
    /// </summary>
    private bool HasRequiredMappings()
    {
        foreach (var item in ColumnMappings.Where(static item => item.IsRequired))
        {
            if (string.IsNullOrWhiteSpace(item.SelectedHeader) || item.SelectedHeader == NotMappedLabel)
            {
                return false;
            }
        }

        return ColumnMappings.Count > 0;
    }

    private async Task RebuildColumnMappingsAsync(IReadOnlyDictionary<string, string> suggested)
    {
        var labels = await _vocabulary.GetCurrentVocabularyAsync().ConfigureAwait(true);
        ColumnMappings.Clear();
        var moduleType = await _vocabulary.GetCurrentModuleTypeAsync().ConfigureAwait(true);
        // The fields to map depend on both the selected mode and the module type.
        var definitions = LicColumnMapper.GetFieldsForMode(SelectedMode, moduleType);
        foreach (var definition in definitions)
        {
            suggested.TryGetValue(definition.Field, out var header);
            // A suggested header is kept only if it matches one of this file's headers, ignoring
            // case; otherwise the row starts as "(Not mapped)".
            if (header is not null
                && !FileHeaders.Any(h => string.Equals(h, header, StringComparison.OrdinalIgnoreCase)))
            {
                header = null;
            }

            var displayName = ResolveImportDisplayName(definition.Field, definition.DisplayName, labels);
            var item = new ImportColumnMappingItem
            {
                Field = definition.Field,
                DisplayName = definition.IsRequired ? $"{displayName} *" : displayName,
                IsRequired = definition.IsRequired,
                SelectedHeader = string.IsNullOrWhiteSpace(header) ? NotMappedLabel : header
            };
            // Changing the chosen header can change whether every required column is matched, so
            // Next is re-evaluated on each change.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ImportColumnMappingItem.SelectedHeader))
                {
                    GoNextCommand.NotifyCanExecuteChanged();
                }
            };
            ColumnMappings.Add(item);
        }
    }

    private static string ResolveImportDisplayName(
        string importField,
        string fallback,
        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels)
    {
        // Import field names are translated into vocabulary keys. Two names differ: PolicyNumber
        // uses ReferenceNumber and RenewingOn uses StartDate. An unknown field keeps the fallback
        // name.
        var vocabularyKey = importField switch
        {
            "PolicyNumber" => "ReferenceNumber",
            "CustomerName" => "CustomerName",
            "MobileNumber" => "MobileNumber",
            "Email" => "Email",
            "RenewingOn" => "StartDate",
            "Title" => "Title",
            "Amount" => "Amount",
            "PolicyStartDate" => "PolicyStartDate",
            "EndDate" => "EndDate",
            "PaymentFrequency" => "PaymentFrequency",
            "PolicyStatus" => "PolicyStatus",
            "AgentReference" => "AgentReference",
            _ => null
        };

        // This uses the vocabulary's Label, while GetLabel and the sample builder use
        // DisplayLabel.
        return vocabularyKey is not null && labels.TryGetValue(vocabularyKey, out var field)
            ? field.Label
            : fallback;
    }

    private async Task RunPreviewAsync()
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            ErrorMessage = "Select an import file first.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var overrides = BuildColumnOverrides();
            // The current mapping choices go in as overrides, so the preview reflects what the
            // user picked, including fields deliberately left unmapped.
            var result = await _importService.PreviewAsync(FilePath, SelectedMode, overrides).ConfigureAwait(true);
            if (result.IsFailure)
            {
                // On failure the step does not change, so the user stays where they can adjust the
                // file or the mapping.
                ErrorMessage = result.Error.Message;
                return;
            }

            _preview = result.Value;
            _previewTotalRowCount = _preview.Rows.Count;
            // Rows are filtered and capped from the new preview before the counts are set.
            // UpdatePreviewSummaryText then reads PreviewDisplayedCount, which this call has just
            // set.
            RefreshPreviewRows();
            PreviewCreateCount = _preview.CreateCount;
            PreviewUpdateCount = _preview.UpdateCount;
            PreviewErrorCount = _preview.ErrorCount;
            PreviewValidCount = _preview.ValidCount;
            UpdatePreviewSummaryText();
            CurrentStep = ImportWizardStep.Preview;
            StatusMessage = $"New {_preview.CreateCount}, update {_preview.UpdateCount}, errors {_preview.ErrorCount}.";
            // CanApply depends on PreviewValidCount and the Preview step, so Apply is re-evaluated
            // after both have changed.
            ApplyCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Import");
        }
        finally
        {
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
        }
    }

    partial void OnSelectedModeChanged(LicImportMode value)
    {
        // These tasks are started without being awaited, so the watch settings and the rebuilt
        // mapping rows arrive after this handler returns.
        _ = LoadWatchSettingsAsync();
        if (FileHeaders.Count > 0)
        {
            // Suggestions come from the already loaded headers, because the file is not inspected
            // again for the new mode's field list.
            var suggested = new Services.Import.LicColumnMapper().SuggestHeaderMapping(FileHeaders.ToList());
            _ = RebuildColumnMappingsAsync(suggested);
            GoNextCommand.NotifyCanExecuteChanged();
        }
    }

    partial void OnErrorsOnlyChanged(bool value)
    {
        if (_preview is null)
        {
            return;
        }

        // Only the displayed rows and the summary text change. The create, update and error counts
        // describe the whole preview whatever the filter.
        RefreshPreviewRows();
        UpdatePreviewSummaryText();
    }

    private void RefreshPreviewRows()
    {
        if (_preview is null)
        {
            PreviewRows.Clear();
            PreviewDisplayedCount = 0;
            return;
        }

        var rows = ErrorsOnly
            ? _preview.Rows.Where(row => !string.IsNullOrWhiteSpace(row.ErrorMessage))
            : _preview.Rows;

        PreviewRows.Clear();
        // The cap applies after filtering. For example, 120 rows with 7 errors show 7 rows when
        // ErrorsOnly is on and 50 when it is off.
        foreach (var row in rows.Take(PreviewRowCap))
        {
            PreviewRows.Add(new ImportPreviewRowItem
            {
                RowNumber = row.RowNumber,
                Action = FormatPreviewAction(row.Action.ToString()),
                PolicyNumber = row.PolicyNumber,
                CustomerName = row.CustomerName,
                MobileNumber = row.MobileNumber,
                RenewingOn = row.RenewingOn?.ToString("yyyy-MM-dd") ?? row.RawRenewingOn,
                ErrorMessage = row.ErrorMessage
            });
        }

        PreviewDisplayedCount = PreviewRows.Count;
    }

    /// <summary>
    /// The only renaming is "Create" to "New"; any other action text is shown unchanged.
    /// </summary>
    private static string FormatPreviewAction(string action) => action switch
    {
        "Create" => "New",
        "Update" => "Update",
        "Error" => "Error",
        _ => action
    };

    private void UpdatePreviewSummaryText()
    {
        if (_preview is null)
        {
            PreviewSummaryText = string.Empty;
            return;
        }

        // The match count follows the same filter as RefreshPreviewRows, so the "of N rows" figure
        // agrees with the table.
        var matchingRows = ErrorsOnly
            ? _preview.Rows.Count(row => !string.IsNullOrWhiteSpace(row.ErrorMessage))
            : _previewTotalRowCount;
        // For example, 120 matching rows give " Showing first 50 of 120 rows."; 30 matching rows
        // with 30 displayed add nothing.
        var scoped = matchingRows > PreviewRowCap
            ? $" Showing first {PreviewRowCap} of {matchingRows} rows."
            : matchingRows != PreviewDisplayedCount
                ? $" Showing {PreviewDisplayedCount} of {matchingRows} rows."
                : string.Empty;
        PreviewSummaryText =
            $"New {_preview.CreateCount}, update {_preview.UpdateCount}, errors {_preview.ErrorCount} " +
            $"(valid {_preview.ValidCount}).{scoped}";
    }

    [RelayCommand]
    private async Task StopAutoImportAsync()
    {
        try
        {
            // Stops watching only for the selected mode, which matches how the watch settings are
            // loaded per mode.
            await _importWatchSettingsService.StopAutoImportAsync(SelectedMode).ConfigureAwait(true);
            AutoImportCurrentlyEnabled = false;
            StatusMessage = "Auto Import stopped for this import type.";
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Import.StopAutoImport");
        }
    }

    [RelayCommand]
    private async Task ResumeAutoImportAsync()
    {
        try
        {
            var result = await _importWatchSettingsService.ResumeAutoImportAsync(SelectedMode).ConfigureAwait(true);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            AutoImportCurrentlyEnabled = true;
            // Resuming also ticks the Auto Import option, so a later Apply keeps the watch
            // enabled.
            AutoImportFromFolder = true;
            StatusMessage = "Auto Import resumed for this import type.";
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Import.ResumeAutoImport");
        }
    }

    private async Task LoadWatchSettingsAsync()
    {
        try
        {
            var settings = await _importWatchSettingsService.GetAsync(SelectedMode).ConfigureAwait(true);
            AutoImportCurrentlyEnabled = settings.AutoImportEnabled;
            WatchFolderPath = settings.WatchFolderPath;
            // The option is overwritten only when the stored settings are enabled or have a
            // folder; otherwise the user's current choice stays.
            if (settings.AutoImportEnabled || !string.IsNullOrWhiteSpace(settings.WatchFolderPath))
            {
                AutoImportFromFolder = settings.AutoImportEnabled;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Import.WatchSettings");
        }
    }

    private async Task EnableWatchAfterApplyAsync()
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            ErrorMessage = "Choose a folder for Auto Import.";
            return;
        }

        if (string.IsNullOrWhiteSpace(WatchFolderPath))
        {
            ErrorMessage = "Choose a folder for Auto Import.";
            return;
        }

        // The watch setup is given this file's extension, headers and mapping overrides, so later
        // files dropped into the folder are read the same way.
        var enableResult = await _importWatchSettingsService.EnableAutoImportAsync(
            SelectedMode,
            WatchFolderPath,
            Path.GetExtension(FilePath),
            FileHeaders.ToList(),
            BuildColumnOverrides()).ConfigureAwait(true);

        if (enableResult.IsFailure)
        {
            ErrorMessage = enableResult.Error.Message;
            StatusMessage = "Import completed, but Auto Import was not enabled.";
            return;
        }

        // The move happens only after the watch was enabled. The file is then recorded as
        // processed by its name, with the current UTC time.
        TryMoveToProcessed(FilePath, WatchFolderPath, "_processed");
        await _importWatchSettingsService.MarkProcessedAsync(
            SelectedMode,
            Path.GetFileName(FilePath),
            DateTimeOffset.UtcNow).ConfigureAwait(true);

        AutoImportCurrentlyEnabled = true;
        StatusMessage = "Import completed. Auto Import is ON for this import type.";
    }

    private static void TryMoveToProcessed(string filePath, string folder, string subfolderName)
    {
        try
        {
            var processedDir = Path.Combine(folder, subfolderName);
            Directory.CreateDirectory(processedDir);
            var destination = Path.Combine(processedDir, Path.GetFileName(filePath));
            // On a name clash a local timestamp is added, for example "report.csv" becomes
            // "report_" plus a 14-digit timestamp plus ".csv", and overwrite stays false.
            if (File.Exists(destination))
            {
                var stem = Path.GetFileNameWithoutExtension(filePath);
                var ext = Path.GetExtension(filePath);
                destination = Path.Combine(processedDir, $"{stem}_{DateTime.Now:yyyyMMddHHmmss}{ext}");
            }

            // The file is not moved when it no longer exists or is already at the destination; the
            // full paths are compared ignoring case.
            if (File.Exists(filePath) &&
                !string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            {
                File.Move(filePath, destination, overwrite: false);
            }
        }
        catch
        {
            // Keep source file when processed move fails.
        }
    }

    private static string GetLabel(
        string key,
        string fallback,
        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels)
    {
        // Returns the vocabulary's DisplayLabel when the key exists, otherwise the caller's
        // fallback text.
        return labels.TryGetValue(key, out var field) ? field.DisplayLabel : fallback;
    }
}
