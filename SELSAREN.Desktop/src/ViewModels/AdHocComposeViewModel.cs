/*
 * Drives a three-step wizard (File, Body, Preview) that queues a one-time WhatsApp send from a
 * spreadsheet. InitializeAsync resets the state, reloads templates and saved settings, and
 * optionally seeds the form from an earlier batch. SetFilePathAsync inspects the file and picks
 * the mobile column. GoNextAsync validates each step and, from Body, calls RunPreviewAsync, which
 * stores the preview that SendAsync later queues. SelectedProvider decides the rest: the API
 * channel works only with approved catalog templates, and the Desktop channel allows free-form
 * bodies, saved presets and intro messages.
 */
using System.Collections.ObjectModel;
using System.IO;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Shared.Contracts.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class AdHocComposeViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel entry that LoadTemplatesAsync puts first in TemplateLabels, and only for the
    /// Desktop channel. ApplySelectedTemplate compares against it ordinally and treats it as "no
    /// template", clearing SelectedTemplateId but keeping the typed messages.
    /// </summary>
    public const string FreeFormTemplateLabel = "(Custom body)";

    /// <summary>User-facing guidance when WhatsApp API catalog has no approved templates.</summary>
    public const string NoApprovedWhatsAppApiTemplatesMessage =
        "Cannot send until a WhatsApp template is approved. Create a new template below, submit it to " +
        "WhatsApp, then Refresh when Meta marks it Approved — or use an already approved template from Templates.";

    private readonly IAdHocSendService _adHocSendService;
    private readonly IOneTimeSendTemplateService _templateService;
    private readonly IOneTimeSendWatchSettingsService _watchSettingsService;
    /// <summary>
    /// Holds two settings this wizard reads and writes: whether intro messages are enabled, and the
    /// preferred send time, where null means send immediately.
    /// </summary>
    private readonly IOneTimeSendSettingsService _sendSettings;
    private readonly IWhatsAppTemplateRepositoryService _templateRepository;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Moves forward only through GoNextAsync (File to Body directly, Body to Preview via a
    /// successful RunPreviewAsync) and backward through GoBack. The attributes re-query all three
    /// step commands on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFileStep), nameof(IsBodyStep), nameof(IsPreviewStep))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(GoBackCommand), nameof(SendCommand))]
    private AdHocComposeWizardStep _currentStep = AdHocComposeWizardStep.File;

    /// <summary>
    /// Set by SetFilePathAsync before inspection, so it keeps the chosen path even when inspection
    /// fails.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilePath))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _filePath;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _batchName;

    /// <summary>
    /// One of five main message slots, read in order by GetMainMessageSlots. Each slot change
    /// re-queries GoNext and Send, because both depend on at least one slot being non-empty on the
    /// Desktop channel.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(SendCommand))]
    private string _mainMessage1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(SendCommand))]
    private string _mainMessage2;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(SendCommand))]
    private string _mainMessage3;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(SendCommand))]
    private string _mainMessage4;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(SendCommand))]
    private string _mainMessage5;

    /// <summary>
    /// Sent only on the Desktop channel with intro enabled. RunPreviewAsync passes an empty string
    /// otherwise, whatever this holds.
    /// </summary>
    [ObservableProperty]
    private string _introContent;

    [ObservableProperty]
    private bool _isIntroMessageEnabled;

    [ObservableProperty]
    private string? _selectedTemplateLabel;

    [ObservableProperty]
    private Guid? _selectedTemplateId;

    /// <summary>
    /// Per-batch request sent with the queue call; SendAsync rejects it when WatchFolderPath is
    /// blank.
    /// </summary>
    [ObservableProperty]
    private bool _autoSendFromNextFile;

    [ObservableProperty]
    private string? _watchFolderPath;

    /// <summary>
    /// Mirrors the stored watch setting loaded by LoadWatchSettingsAsync. It is flipped only by the
    /// Stop and Resume commands, never by AutoSendFromNextFile.
    /// </summary>
    [ObservableProperty]
    private bool _autoSendCurrentlyEnabled;

    /// <summary>
    /// When true, SendAsync stores and sends a null preferred time; PreferredSendTime is kept only
    /// as the value shown if this is switched off.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreferredSendTimeHint))]
    private bool _sendImmediately;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreferredSendTimeHint))]
    private TimeOnly _preferredSendTime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// Changing IsBusy does not by itself re-query any command. The API-template methods call
    /// GoNextCommand.NotifyCanExecuteChanged in their finally blocks, and RunPreviewAsync calls
    /// SendCommand.NotifyCanExecuteChanged after a successful preview.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _previewSummary;

    [ObservableProperty]
    private int _validPreviewCount;

    [ObservableProperty]
    private string _placeholderHint;

    /// <summary>
    /// Chosen spreadsheet column for recipient numbers. It is auto-filled by ApplyInspectedHeaders
    /// and cleared by ClearMobileMapping, and the File step cannot advance while it is blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedMobileHeader), nameof(ShowMobileColumnMapping))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _selectedMobileHeader;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMobileColumnMapping))]
    private string? _mobileColumnHint;

    /// <summary>
    /// Kept as a string and matched case-insensitively against "WhatsAppApi". Any other value,
    /// including "WhatsAppDesktop", is handled as the Desktop channel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsWhatsAppApiChannel),
        nameof(AllowsFreeForm),
        nameof(AllowsIntroAndVariants),
        nameof(AllowsAutoSend),
        nameof(ShowApiTemplateCreate))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand), nameof(SendCommand))]
    private string _selectedProvider;

    /// <summary>
    /// Display text for the template last created through CreateAndSubmitApiTemplateAsync. It holds
    /// an approval status name, "Submit failed", "Pending" or "Approved".
    /// </summary>
    [ObservableProperty]
    private string _pendingApiTemplateStatus;

    /// <summary>
    /// Result of the last successful RunPreviewAsync. It is not cleared by GoBack, so it survives
    /// stepping back, but Send stays disabled until the Preview step is reached again.
    /// </summary>
    private AdHocPreview? _preview;
    /// <summary>
    /// Options for the current channel in the order the service returned them. Index 0 is the
    /// default choice in several places, while TemplateLabels may start with the free-form
    /// sentinel, so indices of the two lists can differ by one.
    /// </summary>
    private IReadOnlyList<AdHocTemplateOption> _templates;
    /// <summary>
    /// Id of an API template created here and still awaiting approval. It switches
    /// RefreshApiTemplateStatusAsync to refreshing only that template, and is cleared once the
    /// template is selected as approved.
    /// </summary>
    private Guid? _pendingApiTemplateId;

    /// <summary>
    /// These strings are the provider names SelectedProvider and IsWhatsAppApiChannel compare
    /// against.
    /// </summary>
    public ObservableCollection<string> ProviderLabels { get; }

    public ObservableCollection<string> TemplateLabels { get; }

    public ObservableCollection<string> SpreadsheetHeaders { get; }

    /// <summary>
    /// Holds at most the first 50 preview rows; the full row count appears only in PreviewSummary.
    /// </summary>
    public ObservableCollection<AdHocComposePreviewRowItem> PreviewRows { get; }

    public AdHocComposeViewModel(
        IAdHocSendService adHocSendService,
        IOneTimeSendTemplateService templateService,
        IOneTimeSendWatchSettingsService watchSettingsService,
        IOneTimeSendSettingsService sendSettings,
        IWhatsAppTemplateRepositoryService templateRepository,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _adHocSendService = adHocSendService;
        _templateService = templateService;
        _watchSettingsService = watchSettingsService;
        _sendSettings = sendSettings;
        _templateRepository = templateRepository;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        // Backing fields are assigned directly, so no change notifications fire during
        // construction. InitializeAsync later overwrites most of these defaults.
        _templates = Array.Empty<AdHocTemplateOption>();
        _currentStep = AdHocComposeWizardStep.File;
        // Default batch name stamped with the local clock in yyyy-MM-dd HH:mm format.
        // InitializeAsync regenerates it unless a seed supplies a name.
        _batchName = $"One-Time Send {DateTime.Now:yyyy-MM-dd HH:mm}";
        _mainMessage1 = string.Empty;
        _mainMessage2 = string.Empty;
        _mainMessage3 = string.Empty;
        _mainMessage4 = string.Empty;
        _mainMessage5 = string.Empty;
        _introContent = string.Empty;
        _isIntroMessageEnabled = true;
        _selectedTemplateLabel = FreeFormTemplateLabel;
        _sendImmediately = true;
        _preferredSendTime = new TimeOnly(10, 0);
        _previewSummary = string.Empty;
        _placeholderHint = "Placeholders match Excel headers, e.g. {{Mobile}} {{Name}}.";
        _mobileColumnHint = string.Empty;
        _selectedProvider = "WhatsAppApi";
        _pendingApiTemplateStatus = string.Empty;
        ProviderLabels = new ObservableCollection<string> { "WhatsAppDesktop", "WhatsAppApi" };
        TemplateLabels = [];
        SpreadsheetHeaders = [];
        PreviewRows = [];
    }

    public bool IsFileStep => CurrentStep == AdHocComposeWizardStep.File;
    public bool IsBodyStep => CurrentStep == AdHocComposeWizardStep.Body;
    public bool IsPreviewStep => CurrentStep == AdHocComposeWizardStep.Preview;
    public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);
    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    /// <summary>
    /// True when OneTimeSendMessageSet.Normalize returns at least one entry from the five raw
    /// slots.
    /// </summary>
    public bool HasAtLeastOneMainMessage =>
        OneTimeSendMessageSet.Normalize(GetMainMessageSlots()).Count > 0;

    public bool IsWhatsAppApiChannel =>
        string.Equals(SelectedProvider, "WhatsAppApi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These flags derive from the channel alone. Free-form bodies, intros and message variants are
    /// Desktop-only, template creation is API-only, and auto send is offered on both.
    /// </summary>
    public bool AllowsFreeForm => !IsWhatsAppApiChannel;
    public bool AllowsIntroAndVariants => !IsWhatsAppApiChannel;
    public bool AllowsAutoSend => true;
    public bool ShowApiTemplateCreate => IsWhatsAppApiChannel;
    public bool HasSelectedMobileHeader => !string.IsNullOrWhiteSpace(SelectedMobileHeader);
    /// <summary>
    /// Depends on a collection rather than an observable property, so ApplyInspectedHeaders and
    /// ClearMobileMapping raise its change notification by hand.
    /// </summary>
    public bool ShowMobileColumnMapping => SpreadsheetHeaders.Count > 0;

    public string PreferredSendTimeHint =>
        SendImmediately
            ? "Messages will be queued for immediate send."
            : "If this time has already passed today, the batch waits until tomorrow.";
    
    /// <summary>
    /// Resets the wizard to a blank File step, then fills the form from the seed, from the first
    /// listed template, or with empty slots, in that order of preference.
    /// </summary>
    public async Task InitializeAsync(AdHocCopySeed? seed = null)
    {
        ErrorMessage = null;
        StatusMessage = null;
        _preview = null;
        _pendingApiTemplateId = null;
        PendingApiTemplateStatus = string.Empty;

        CurrentStep = AdHocComposeWizardStep.File;
        FilePath = null;
        ClearMobileMapping();
        PreviewRows.Clear();
        PreviewSummary = string.Empty;
        AutoSendFromNextFile = false;
        // Must be set before LoadTemplatesAsync, which lists templates for whichever channel
        // IsWhatsAppApiChannel reports. Without a seed the API channel is the default.
        SelectedProvider = seed?.Provider.ToString() ?? "WhatsAppApi";

        await LoadTemplatesAsync();
        await LoadWatchSettingsAsync();
        // Intro settings load before the seed or template is applied, because IntroContent below
        // is kept only when IsIntroMessageEnabled is already known.
        await LoadIntroSettingsAsync();
        await LoadPreferredSendTimeAsync();

        if (seed is not null)
        {
            BatchName = seed.Name;
            ApplyMainMessages(seed.MainMessages);
            IntroContent = IsIntroMessageEnabled && AllowsIntroAndVariants ? seed.IntroContent : string.Empty;
            if (IsWhatsAppApiChannel)
            {
                SelectedTemplateId = seed.CatalogTemplateId;
                var catalogTemplate = seed.CatalogTemplateId is { } catalogId
                    ? _templates.FirstOrDefault(item => item.TemplateId == catalogId)
                    : null;
                // With a seed catalog id that is not in the list, the label falls back to the
                // first template's name. For example, a seed id of X with templates A and B gives
                // label A while SelectedTemplateId is still X. ApplySelectedTemplate then resolves
                // by label and replaces the id with A's; an empty list gives an empty label and a
                // null id.
                SelectedTemplateLabel = catalogTemplate is not null
                    ? FormatTemplateLabel(catalogTemplate)
                    : (_templates.Count > 0 ? FormatTemplateLabel(_templates[0]) : string.Empty);
                if (SelectedTemplateId is null && _templates.Count > 0)
                {
                    SelectedTemplateId = _templates[0].TemplateId;
                }

                ApplySelectedTemplate();
            }
            else
            {
                // The seed's preset id is kept even when it is not listed, and no template body is
                // applied, so the seed's own messages stay in the slots.
                SelectedTemplateId = seed.TemplateId;
                var seedTemplate = seed.TemplateId is { } templateId
                    ? _templates.FirstOrDefault(item => item.TemplateId == templateId)
                    : null;
                SelectedTemplateLabel = seedTemplate is not null
                    ? FormatTemplateLabel(seedTemplate)
                    : FreeFormTemplateLabel;
            }
        }
        else if (_templates.Count > 0)
        {
            var template = _templates[0];
            BatchName = $"One-Time Send {DateTime.Now:yyyy-MM-dd HH:mm}";
            ApplyMainMessages(template.MainMessages);
            // On the API channel AllowsIntroAndVariants is false, so a first template's intro is
            // dropped here.
            IntroContent = IsIntroMessageEnabled && AllowsIntroAndVariants ? template.IntroContent : string.Empty;
            SelectedTemplateId = template.TemplateId;
            SelectedTemplateLabel = FormatTemplateLabel(template);
        }
        else
        {
            BatchName = $"One-Time Send {DateTime.Now:yyyy-MM-dd HH:mm}";
            ClearMainMessages();
            IntroContent = string.Empty;
            SelectedTemplateId = null;
            SelectedTemplateLabel = AllowsFreeForm ? FreeFormTemplateLabel : string.Empty;
        }
    }

    /// <summary>
    /// Returns false when inspection fails or throws, leaving headers cleared and an error shown,
    /// and true when the headers were applied.
    /// </summary>
    public async Task<bool> SetFilePathAsync(string path)
    {
        FilePath = path;
        ErrorMessage = null;
        // Fills the watch folder only when the stored setting left it null. For example, a file at
        // C:\data\list.xlsx sets C:\data, but a folder loaded by LoadWatchSettingsAsync is kept.
        WatchFolderPath ??= Path.GetDirectoryName(path);

        IsBusy = true;
        try
        {
            var inspect = await _adHocSendService.InspectAsync(path);
            if (inspect.IsFailure)
            {
                ClearMobileMapping();
                ErrorMessage = inspect.Error.Message;
                return false;
            }

            ApplyInspectedHeaders(inspect.Value.Headers);
            // With hints such as A and B, the hint text becomes "Available: A B"; an empty hint
            // list restores the default text.
            PlaceholderHint = inspect.Value.PlaceholderHints.Count == 0
                ? "Placeholders match Excel headers, e.g. {{Mobile}} {{Name}}."
                : $"Available: {string.Join(" ", inspect.Value.PlaceholderHints)}";
            // Re-queried explicitly because IsBusy is reset only in the finally block, and that
            // change does not refresh the command by itself.
            GoNextCommand.NotifyCanExecuteChanged();
            return true;
        }
        catch (Exception ex)
        {
            ClearMobileMapping();
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.Inspect");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task GoNextAsync()
    {
        ErrorMessage = null;

        // The Preview step has no case here, and CanGoNext returns false there anyway.
        switch (CurrentStep)
        {
            case AdHocComposeWizardStep.File:
                if (!HasFilePath)
                {
                    ErrorMessage = "Choose a spreadsheet file first.";
                    return;
                }

                if (!HasSelectedMobileHeader)
                {
                    ErrorMessage = "Select which spreadsheet column contains the mobile number.";
                    return;
                }

                // Besides being non-blank, the chosen header must resolve to a column in the
                // inspected header list; FindMobileHeaderIndex returns a negative value when it
                // does not.
                if (SpreadsheetHeaders.Count > 0 &&
                    OneTimeSendHeaderResolver.FindMobileHeaderIndex(SpreadsheetHeaders.ToList(), SelectedMobileHeader) < 0)
                {
                    ErrorMessage = "Select which spreadsheet column contains the mobile number.";
                    return;
                }

                CurrentStep = AdHocComposeWizardStep.Body;
                // Templates are reloaded on entering Body, so the list reflects approvals or
                // presets saved since initialisation.
                await LoadTemplatesAsync();

                if (IsWhatsAppApiChannel && _templates.Count > 0)
                {
                    // WhatsApp API mode requires a pre-approved catalog template; pre-select the first one.
                    if (SelectedTemplateId is null)
                    {
                        var firstApi = _templates[0];
                        SelectedTemplateId = firstApi.TemplateId;
                        SelectedTemplateLabel = FormatTemplateLabel(firstApi);
                        ApplySelectedTemplate();
                    }
                }
                break;

            case AdHocComposeWizardStep.Body:
                if (IsWhatsAppApiChannel)
                {
                    if (SelectedTemplateId is null)
                    {
                        ErrorMessage = NoApprovedWhatsAppApiTemplatesMessage;
                        return;
                    }

                    // The same readiness check runs again in SendAsync, since the provider can
                    // change state between preview and send.
                    var apiReady = await _adHocSendService.EnsureProviderReadyAsync(CommunicationProvider.WhatsAppApi);
                    if (apiReady.IsFailure)
                    {
                        ErrorMessage = apiReady.Error.Message;
                        return;
                    }
                }
                else if (!HasAtLeastOneMainMessage)
                {
                    ErrorMessage = "Enter at least one main message (1–5), or pick a template.";
                    return;
                }

                // RunPreviewAsync advances to Preview only on success; on any failure the wizard
                // stays on Body with ErrorMessage set.
                await RunPreviewAsync();
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        ErrorMessage = null;
        // File stays on File. Stepping back clears nothing, so file, mapping, messages and the
        // stored preview are kept.
        CurrentStep = CurrentStep switch
        {
            AdHocComposeWizardStep.Body => AdHocComposeWizardStep.File,
            AdHocComposeWizardStep.Preview => AdHocComposeWizardStep.Body,
            _ => CurrentStep
        };
    }

    /// <summary>
    /// Re-validates what CanSend already covers because the command can run while its state is
    /// stale, and adds the auto-send folder and provider readiness checks.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        if (_preview is null)
        {
            ErrorMessage = "Preview the batch before sending.";
            return;
        }

        if (string.IsNullOrWhiteSpace(BatchName))
        {
            ErrorMessage = "Batch name is required.";
            return;
        }

        if (AutoSendFromNextFile && string.IsNullOrWhiteSpace(WatchFolderPath))
        {
            ErrorMessage = "Choose a folder for Auto Send.";
            return;
        }

        if (IsWhatsAppApiChannel)
        {
            var apiReady = await _adHocSendService.EnsureProviderReadyAsync(CommunicationProvider.WhatsAppApi);
            if (apiReady.IsFailure)
            {
                ErrorMessage = apiReady.Error.Message;
                return;
            }
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Immediate sending is stored and sent as a null time; otherwise the chosen time is
            // used.
            var preferred = SendImmediately ? (TimeOnly?)null : PreferredSendTime;
            // The preferred time is persisted before queueing, so it remains saved even if
            // QueueSendAsync then fails.
            await _sendSettings.SetPreferredSendTimeAsync(preferred);

            var result = await _adHocSendService.QueueSendAsync(
                new AdHocQueueRequest
                {
                    Name = BatchName.Trim(),
                    Preview = _preview,
                    EnableAutoSend = AutoSendFromNextFile,
                    WatchFolderPath = WatchFolderPath,
                    Source = OneTimeSendSource.Manual,
                    PreferredSendTime = preferred
                });

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            // Navigates to the sends list with the queue result as the navigation parameter;
            // Cancel navigates there with null.
            _navigationService.NavigateTo<SELSAREN.Desktop.Views.AdHocSendsView>(result.Value);
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.Send");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _navigationService.NavigateTo<SELSAREN.Desktop.Views.AdHocSendsView>(null);

    [RelayCommand]
    private async Task StopAutoSendAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Only a thrown exception counts as failure here. The shown message says folder and
            // template settings are kept; only the flag is cleared locally.
            await _watchSettingsService.StopAutoSendAsync();
            AutoSendCurrentlyEnabled = false;
            StatusMessage = "Auto Send stopped. Folder and template settings were kept.";
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.StopAutoSend");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResumeAutoSendAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await _watchSettingsService.ResumeAutoSendAsync();
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            AutoSendCurrentlyEnabled = true;
            StatusMessage = "Auto Send resumed.";
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.ResumeAutoSend");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Switching channels replaces the slots, intro and selection with the new channel's first
    /// template, or clears them, discarding whatever was typed.
    /// </summary>
    public async Task ChangeProviderAsync(string providerName)
    {
        SelectedProvider = providerName;
        ErrorMessage = null;
        StatusMessage = null;

        await LoadTemplatesAsync();

        if (IsWhatsAppApiChannel)
        {
            // LoadTemplatesAsync has already set the same error for an empty API list; the form is
            // cleared so no Desktop body remains under an API selection.
            if (_templates.Count == 0)
            {
                ClearMainMessages();
                IntroContent = string.Empty;
                SelectedTemplateId = null;
                SelectedTemplateLabel = string.Empty;
                ErrorMessage = NoApprovedWhatsAppApiTemplatesMessage;
                return;
            }

            var apiTemplate = _templates[0];
            SelectedTemplateId = apiTemplate.TemplateId;
            SelectedTemplateLabel = FormatTemplateLabel(apiTemplate);
            ApplySelectedTemplate();
            // Readiness is checked after the template is applied, so a failure shows an error but
            // keeps the selection.
            var ready = await _adHocSendService.EnsureProviderReadyAsync(CommunicationProvider.WhatsAppApi);
            if (ready.IsFailure)
            {
                ErrorMessage = ready.Error.Message;
            }

            return;
        }

        // WhatsApp Desktop mode: use the first saved Desktop preset; fall back to blank slots when nothing is saved.
        if (_templates.Count > 0)
        {
            var desktopTemplate = _templates[0];
            ApplyMainMessages(desktopTemplate.MainMessages);
            // AllowsIntroAndVariants is always true on this Desktop path, so only the intro
            // setting decides.
            IntroContent = IsIntroMessageEnabled ? desktopTemplate.IntroContent : string.Empty;
            SelectedTemplateId = desktopTemplate.TemplateId;
            SelectedTemplateLabel = FormatTemplateLabel(desktopTemplate);
            return;
        }

        ClearMainMessages();
        IntroContent = string.Empty;
        SelectedTemplateId = null;
        SelectedTemplateLabel = FreeFormTemplateLabel;
    }

    /// <summary>
    /// Resolves the selection by label, which is the template name. With duplicate names the first
    /// listed match wins, and an unmatched label clears the id without touching the slots.
    /// </summary>
    public void ApplySelectedTemplate()
    {
        if (string.Equals(SelectedTemplateLabel, FreeFormTemplateLabel, StringComparison.Ordinal))
        {
            SelectedTemplateId = null;
            return;
        }

        var template = _templates.FirstOrDefault(item => string.Equals(FormatTemplateLabel(item), SelectedTemplateLabel, StringComparison.Ordinal));
        if (template is null)
        {
            SelectedTemplateId = null;
            return;
        }

        SelectedTemplateId = template.TemplateId;
        ApplyMainMessages(template.MainMessages);
        IntroContent = IsIntroMessageEnabled ? template.IntroContent : string.Empty;
    }

    /// <summary>
    /// Saves the current five raw slots and intro as a Desktop preset, then reloads and selects it.
    /// Returns false on the API channel, on a service failure or on an exception.
    /// </summary>
    public async Task<bool> SaveAsTemplateAsync(string name)
    {
        if (IsWhatsAppApiChannel)
        {
            ErrorMessage = "WhatsApp API one-time send uses Meta-approved catalog templates. Save presets are for WhatsApp Desktop.";
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await _templateService.CreateAsync(name, GetMainMessageSlots(), IntroContent);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            await LoadTemplatesAsync();
            SelectedTemplateId = result.Value.Id;
            // FormatTemplateLabel reads only Name, so the label equals the saved name and matches
            // the entry just reloaded into TemplateLabels.
            SelectedTemplateLabel = FormatTemplateLabel(new AdHocTemplateOption
            {
                TemplateId = result.Value.Id,
                Name = result.Value.Name,
                MainMessages = OneTimeSendMessageSet.Deserialize(result.Value.MessagesJson, result.Value.Content),
                IntroContent = result.Value.IntroContent
            });
            StatusMessage = "Template saved (intro + main messages).";
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.SaveTemplate");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves a new API template, submits it for approval, then checks its status. Returns true when
    /// it ends up approved and selected or is still awaiting approval, and false on any failure or
    /// a cancelled submit.
    /// </summary>
    public async Task<bool> CreateAndSubmitApiTemplateAsync(string name, string body)
    {
        if (!IsWhatsAppApiChannel)
        {
            ErrorMessage = "Create and submit is only available for WhatsApp API.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(body))
        {
            ErrorMessage = "Template name and body are required.";
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // The code name comes from MetaTemplatePlaceholderMapper, while the display name is
            // the trimmed input; language and category are fixed values.
            var metaName = MetaTemplatePlaceholderMapper.ToMetaTemplateName(name);
            var saveResult = await _templateRepository.SaveAsync(new UpsertDesktopTemplateRequest
            {
                Code = metaName,
                Name = name.Trim(),
                Content = body,
                Channel = CommunicationProvider.WhatsAppApi,
                Language = "en",
                MetaCategory = "UTILITY"
            });

            if (saveResult.IsFailure)
            {
                ErrorMessage = saveResult.Error.Message;
                return false;
            }

            // Recorded before submitting, so a failed submit still leaves the id for a later
            // RefreshApiTemplateStatusAsync.
            _pendingApiTemplateId = saveResult.Value.Id;
            PendingApiTemplateStatus = saveResult.Value.WhatsAppApprovalStatus.ToString();

            var submit = await _templateRepository.SubmitForApprovalAsync(saveResult.Value.Id);
            if (submit.IsFailure)
            {
                ErrorMessage = submit.Error.Message;
                PendingApiTemplateStatus = "Submit failed";
                return false;
            }

            var outcome = submit.Value;
            StatusMessage = FormatSubmitMessage(outcome);

            // A cancelled submit returns false but keeps the status text produced by
            // FormatSubmitMessage.
            if (outcome.Outcome == TemplateSubmitOutcome.Cancelled)
            {
                return false;
            }

            var refreshed = await _templateRepository.GetByIdAsync(saveResult.Value.Id);
            if (refreshed is not null)
            {
                PendingApiTemplateStatus = refreshed.WhatsAppApprovalStatus.ToString();
                if (refreshed.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved)
                {
                    await SelectApprovedApiTemplateAsync(refreshed.Id);
                    StatusMessage = "Template approved and selected.";
                    return true;
                }
            }
            else
            {
                PendingApiTemplateStatus = "Pending";
            }

            // Not yet approved: the catalog is reloaded and the pending id is kept for later
            // refreshes.
            await LoadTemplatesAsync();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.CreateApiTemplate");
            return false;
        }
        finally
        {
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Refreshes only the template created here when one is pending, otherwise every pending
    /// template. Returns false without any message when the channel is not the API.
    /// </summary>
    public async Task<bool> RefreshApiTemplateStatusAsync()
    {
        if (!IsWhatsAppApiChannel)
        {
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            if (_pendingApiTemplateId is { } pendingId)
            {
                var refreshed = await _templateRepository.RefreshStatusAsync(pendingId);
                if (refreshed.IsFailure)
                {
                    ErrorMessage = refreshed.Error.Message;
                    return false;
                }

                PendingApiTemplateStatus = refreshed.Value.WhatsAppApprovalStatus.ToString();
                StatusMessage = $"Approval status: {PendingApiTemplateStatus}.";

                if (refreshed.Value.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved)
                {
                    await SelectApprovedApiTemplateAsync(refreshed.Value.Id);
                    StatusMessage = "Template approved and selected.";
                }
                else
                {
                    await LoadTemplatesAsync();
                }

                return true;
            }

            var refreshAll = await _templateRepository.RefreshPendingAsync();
            if (refreshAll.IsFailure)
            {
                ErrorMessage = refreshAll.Error.Message;
                return false;
            }

            StatusMessage = "Approval status refreshed.";
            await LoadTemplatesAsync();

            // After a refresh-all, the first listed template is auto-selected only when nothing
            // was selected, so an existing choice is never replaced.
            if (_templates.Count > 0 && SelectedTemplateId is null)
            {
                var first = _templates[0];
                SelectedTemplateId = first.TemplateId;
                SelectedTemplateLabel = FormatTemplateLabel(first);
                ApplySelectedTemplate();
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.RefreshApiTemplate");
            return false;
        }
        finally
        {
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Always returns exactly five entries in slot order, including empty ones; callers normalise
    /// them as needed.
    /// </summary>
    public IReadOnlyList<string?> GetMainMessageSlots() =>
        new[] { MainMessage1, MainMessage2, MainMessage3, MainMessage4, MainMessage5 };

    /// <summary>
    /// File needs a path and a mobile column; Body needs a catalog selection on the API channel or
    /// at least one message on Desktop. Every step also needs the wizard to be idle, and Preview
    /// never advances.
    /// </summary>
    private bool CanGoNext() => CurrentStep switch
    {
        AdHocComposeWizardStep.File => HasFilePath && HasSelectedMobileHeader && !IsBusy,
        AdHocComposeWizardStep.Body => IsWhatsAppApiChannel
            ? SelectedTemplateId is not null && !IsBusy
            : HasAtLeastOneMainMessage && !IsBusy,
        _ => false
    };

    private bool CanGoBack() => CurrentStep is AdHocComposeWizardStep.Body or AdHocComposeWizardStep.Preview
                                && !IsBusy;

    /// <summary>
    /// Needs at least one valid row. For example, a preview with 0 valid and 12 invalid rows keeps
    /// Send disabled.
    /// </summary>
    private bool CanSend() => CurrentStep == AdHocComposeWizardStep.Preview && _preview is not null && _preview.ValidCount > 0
                               && !string.IsNullOrWhiteSpace(BatchName) && !IsBusy;

    /// <summary>
    /// Rebuilds TemplateLabels for the current channel, with the free-form sentinel first on
    /// Desktop only. It never clears ErrorMessage, so an earlier error stays visible. If listing
    /// throws, _templates keeps the previous list while TemplateLabels has already been rebuilt
    /// without it.
    /// </summary>
    private async Task LoadTemplatesAsync()
    {
        TemplateLabels.Clear();
        var channel = IsWhatsAppApiChannel
            ? CommunicationProvider.WhatsAppApi
            : CommunicationProvider.WhatsAppDesktop;

        if (!IsWhatsAppApiChannel)
        {
            TemplateLabels.Add(FreeFormTemplateLabel);
        }

        try
        {
            var templates = await _adHocSendService.ListTemplatesAsync(channel);
            _templates = templates;
            foreach (var template in _templates)
            {
                TemplateLabels.Add(FormatTemplateLabel(template));
            }

            if (IsWhatsAppApiChannel && _templates.Count == 0)
            {
                ErrorMessage = NoApprovedWhatsAppApiTemplatesMessage;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.Templates");
        }
    }

    private async Task LoadWatchSettingsAsync()
    {
        try
        {
            var watch = await _watchSettingsService.GetAsync();
            AutoSendCurrentlyEnabled = watch.AutoSendEnabled;
            // Overwrites WatchFolderPath with the stored value, which may be null;
            // SetFilePathAsync's fallback fills the folder only in that case.
            WatchFolderPath = watch.WatchFolderPath;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.WatchSettings");
        }
    }

    private async Task LoadIntroSettingsAsync()
    {
        try
        {
            var enabled = await _sendSettings.GetIntroMessageEnabledAsync();
            IsIntroMessageEnabled = enabled;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.IntroSettings");
            // On failure intro messages default to enabled.
            IsIntroMessageEnabled = true;
        }
    }

    private async Task LoadPreferredSendTimeAsync()
    {
        try
        {
            var time = await _sendSettings.GetPreferredSendTimeAsync();
            // A stored null means send immediately; 10:00 is kept as the time shown if the user
            // switches to a scheduled send.
            if (time is null)
            {
                SendImmediately = true;
                PreferredSendTime = new TimeOnly(10, 0);
                return;
            }

            SendImmediately = false;
            PreferredSendTime = time.Value;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.PreferredSendTime");
            SendImmediately = true;
            PreferredSendTime = new TimeOnly(10, 0);
        }
    }

    /// <summary>
    /// Builds the preview from the current inputs and moves to Preview only on success. Exactly one
    /// of TemplateId and CatalogTemplateId carries the selection, chosen by channel.
    /// </summary>
    private async Task RunPreviewAsync()
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            ErrorMessage = "Choose a spreadsheet file first.";
            return;
        }

        if (!HasSelectedMobileHeader)
        {
            ErrorMessage = "Select which spreadsheet column contains the mobile number.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var intro = IsIntroMessageEnabled && AllowsIntroAndVariants ? IntroContent : string.Empty;
            var provider = IsWhatsAppApiChannel
                ? CommunicationProvider.WhatsAppApi
                : CommunicationProvider.WhatsAppDesktop;
            var preview = await _adHocSendService.PreviewAsync(new AdHocPreviewRequest
            {
                FilePath = FilePath,
                MainMessages = GetMainMessageSlots(),
                TemplateId = IsWhatsAppApiChannel ? null : SelectedTemplateId,
                IntroContent = intro,
                Provider = provider,
                CatalogTemplateId = IsWhatsAppApiChannel ? SelectedTemplateId : null,
                MobileHeaderName = SelectedMobileHeader
            });
            if (preview.IsFailure)
            {
                ErrorMessage = preview.Error.Message;
                return;
            }

            _preview = preview.Value;
            PreviewRows.Clear();
            // Only the first 50 rows are listed. Valid rows get their bodies cut to 120 and intros
            // to 80 characters; invalid rows show no bodies but keep their error.
            foreach (var row in _preview.Rows.Take(50))
            {
                PreviewRows.Add(new AdHocComposePreviewRowItem
                {
                    RowNumber = row.RowNumber,
                    MobileNumber = row.MobileNumber,
                    DisplayName = row.DisplayName,
                    RenderedBody = row.IsValid ? Truncate(row.RenderedBody, 120) : null,
                    RenderedIntroBody = row.IsValid ? Truncate(row.RenderedIntroBody, 80) : null,
                    ErrorMessage = row.ErrorMessage,
                    SelectedMessageIndex = row.SelectedMessageIndex
                });
            }

            var introNote = IsWhatsAppApiChannel
                ? "WhatsApp API approved template"
                : string.IsNullOrWhiteSpace(_preview.IntroContent) || !IsIntroMessageEnabled
                    ? "no intro"
                    : "intro sent only if WhatsApp shows an unsaved contact, then a pause before main";
            // For example, 118 valid, 2 invalid, 3 variants and 120 rows reads "118 valid · 2
            // invalid · 3 message variant(s) · no intro · showing 50 of 120".
            PreviewSummary =
                $"{_preview.ValidCount} valid · {_preview.ErrorCount} invalid · {_preview.MainMessages.Count} message variant(s) · {introNote} · showing {PreviewRows.Count} of {_preview.Rows.Count}";
            ValidPreviewCount = _preview.ValidCount;
            CurrentStep = AdHocComposeWizardStep.Preview;
            // _preview is a plain field, so Send must be re-queried by hand once it is set.
            SendCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "OneTimeSend.Preview");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads first, because a newly approved template may only now appear in the catalog list. If
    /// the id is still absent, the selection and pending id are left unchanged.
    /// </summary>
    private async Task SelectApprovedApiTemplateAsync(Guid templateId)
    {
        await LoadTemplatesAsync();
        var approved = _templates.FirstOrDefault(item => item.TemplateId == templateId);
        if (approved is null)
        {
            return;
        }

        SelectedTemplateId = approved.TemplateId;
        SelectedTemplateLabel = FormatTemplateLabel(approved);
        ApplySelectedTemplate();
        ErrorMessage = null;
        _pendingApiTemplateId = null;
        PendingApiTemplateStatus = "Approved";
    }

    /// <summary>
    /// Blank headers are skipped and the rest trimmed before the mobile column is suggested. When
    /// headers exist but none is suggested, a hint and an error ask the user to choose one.
    /// </summary>
    private void ApplyInspectedHeaders(IReadOnlyList<string> headers)
    {
        SpreadsheetHeaders.Clear();
        foreach (var header in headers.Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            SpreadsheetHeaders.Add(header.Trim());
        }

        OnPropertyChanged(nameof(ShowMobileColumnMapping));

        var suggested = OneTimeSendHeaderResolver.SuggestMobileHeader(SpreadsheetHeaders.ToList());
        SelectedMobileHeader = suggested;
        MobileColumnHint = suggested is null && SpreadsheetHeaders.Count > 0
            ? "Choose the column that contains recipient mobile numbers."
            : string.Empty;

        if (suggested is null && SpreadsheetHeaders.Count > 0)
        {
            ErrorMessage = "Select which spreadsheet column contains the mobile number.";
        }
    }

    private void ClearMobileMapping()
    {
        SpreadsheetHeaders.Clear();
        SelectedMobileHeader = null;
        MobileColumnHint = string.Empty;
        OnPropertyChanged(nameof(ShowMobileColumnMapping));
    }

    /// <summary>
    /// Reads five entries from OneTimeSendMessageSet.ToSlots, one per slot in order.
    /// </summary>
    private void ApplyMainMessages(IReadOnlyList<string?> messages)
    {
        var slots = OneTimeSendMessageSet.ToSlots(messages);
        MainMessage1 = slots[0];
        MainMessage2 = slots[1];
        MainMessage3 = slots[2];
        MainMessage4 = slots[3];
        MainMessage5 = slots[4];
    }

    private void ClearMainMessages()
    {
        MainMessage1 = string.Empty;
        MainMessage2 = string.Empty;
        MainMessage3 = string.Empty;
        MainMessage4 = string.Empty;
        MainMessage5 = string.Empty;
    }

    /// <summary>
    /// The label is only the name, and it is the key ApplySelectedTemplate and the selection code
    /// match on.
    /// </summary>
    private static string FormatTemplateLabel(AdHocTemplateOption template) => template.Name;

    /// <summary>
    /// For example, a 130-character body with a limit of 120 becomes its first 120 characters plus
    /// an ellipsis; shorter values are returned as they are.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength] + "…";

    /// <summary>
    /// Appends the warning after a space when present, otherwise returns the message alone.
    /// </summary>
    private static string FormatSubmitMessage(TemplateSubmitResult submit) =>
        string.IsNullOrWhiteSpace(submit.Warning)
            ? submit.Message
            : $"{submit.Message} {submit.Warning}";
}
