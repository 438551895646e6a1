/*
 * Drives a five-page setup wizard (Connect, ChooseMode, ImportData, Template, GetStarted) for
 * WhatsApp Business API messaging. Progress is saved through the onboarding service:
 * InitializeAsync reads the saved state and resumes at the first unfinished step, and each forward
 * move marks its step complete before changing CurrentStep. Workflow mode marks the import and
 * template steps complete and skips them. Other modes need a sample spreadsheet, whose column
 * headers seed the template body and placeholder list, and a template that Meta has approved.
 * IsBusy and several observable fields feed the CanExecute checks of the generated commands, so
 * the view enables Next, Back and Get Started only when the current page's conditions hold.
 */
using System.Collections.ObjectModel;
using System.Windows.Forms;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Shared.Contracts.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.ViewModels;

public partial class WhatsAppApiOnboardingViewModel : ObservableObject
{
    /// <summary>
    /// EnsureTemplateDefaults and OnSelectedMessagingModeChanged treat this code as "not
    /// customised". They put it back only when the code is blank, and they keep any other code the
    /// user typed.
    /// </summary>
    private const string DefaultAdHocTemplateCode = "onboarding_adhoc";
    private readonly IWhatsAppApiOnboardingService _onboarding;
    private readonly IWhatsAppConnectionService _connection;
    private readonly ILicImportService _importService;
    private readonly IWhatsAppTemplateRepositoryService _templateRepository;
    private readonly ISessionService _session;
    private readonly IAppStartupService _appStartup;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Each change raises the five IsXxxStep flags and rechecks the step-dependent commands. The
    /// generated OnCurrentStepChanged hook also seeds template defaults when the Template page is
    /// entered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectStep))]
    [NotifyPropertyChangedFor(nameof(IsChooseModeStep))]
    [NotifyPropertyChangedFor(nameof(IsImportDataStep))]
    [NotifyPropertyChangedFor(nameof(IsTemplateStep))]
    [NotifyPropertyChangedFor(nameof(IsGetStartedStep))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(GetStartedCommand))]
    private WhatsAppApiOnboardingStep _currentStep = WhatsAppApiOnboardingStep.Connect;

    /// <summary>
    /// Loaded from the connection status and sent back through SaveIdsAsync when the connection is
    /// tested.
    /// </summary>
    [ObservableProperty]
    private string _whatsAppPhoneNumberId = string.Empty;

    /// <summary>
    /// Holds the token only until TestConnectionAsync hands it to the connection service, which
    /// then clears this field.
    /// </summary>
    [ObservableProperty]
    private string _whatsAppAccessToken = string.Empty;

    [ObservableProperty]
    private string _whatsAppWabaId = string.Empty;

    /// <summary>
    /// Display text written only by RefreshConnectionStatusAsync.
    /// </summary>
    [ObservableProperty]
    private string _connectionStatus = "Not connected";

    /// <summary>
    /// Any value other than Workflow makes RequiresOnboardingTemplate true, which puts the import
    /// and template pages into the flow.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GetStartedCommand))]
    private WhatsAppApiMessagingMode _selectedMessagingMode;

    /// <summary>
    /// Next on the ImportData page is enabled only while this path is non-blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilePath))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _filePath;

    /// <summary>
    /// Shows either the name of the approval status enum value or a local text such as "Submit
    /// failed", "Pending" or "Not found".
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GetStartedCommand))]
    private string _templateStatus = "Not created";

    /// <summary>
    /// Name, code and body must all be non-blank before Save or Submit can run, so each of them
    /// rechecks those two commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private string _templateName = "Onboarding template";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private string _templateCode = DefaultAdHocTemplateCode;

    /// <summary>
    /// Not checked by CanSaveTemplate. A blank language is replaced with "en" when the template is
    /// saved.
    /// </summary>
    [ObservableProperty]
    private string _templateLanguage = "en";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private string _templateBody = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// Set around each service-backed operation. GoNext, GoBack, GetStarted, SaveTemplate and
    /// SubmitTemplate all refuse to run while it is true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(GetStartedCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private bool _isBusy;

    /// <summary>
    /// True only when the current session has a module type. The ChooseMode page rejects Workflow
    /// mode while it is false.
    /// </summary>
    [ObservableProperty]
    private bool _isWorkflowModeAvailable;

    /// <summary>
    /// Gates Next on the Template page, and gates Get Started in every mode except Workflow.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GetStartedCommand))]
    private bool _isTemplateApproved;

    /// <summary>
    /// True for Pending, Approved or Paused templates. It is also set when a submission succeeded
    /// but the template could not be read back.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _isTemplateSubmitted;

    /// <summary>
    /// Only stores the services; no state is read until InitializeAsync runs.
    /// </summary>
    public WhatsAppApiOnboardingViewModel(
        IWhatsAppApiOnboardingService onboardingService,
        IWhatsAppConnectionService connectionService,
        ILicImportService importService,
        IWhatsAppTemplateRepositoryService templateRepository,
        ISessionService sessionService,
        IAppStartupService appStartupService,
        IExceptionManager exceptionManager)
    {
        _onboarding = onboardingService;
        _connection = connectionService;
        _importService = importService;
        _templateRepository = templateRepository;
        _session = sessionService;
        _appStartup = appStartupService;
        _exceptionManager = exceptionManager;
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    /// <summary>
    /// Reset to false at the start of every save. It becomes true only when a submission succeeds
    /// and its result sets ShouldFocusCode.
    /// </summary>
    public bool ShouldFocusCode { get; private set; }
    public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);

    public bool IsConnectStep => CurrentStep == WhatsAppApiOnboardingStep.Connect;
    public bool IsChooseModeStep => CurrentStep == WhatsAppApiOnboardingStep.ChooseMode;
    public bool IsImportDataStep => CurrentStep == WhatsAppApiOnboardingStep.ImportData;
    public bool IsTemplateStep => CurrentStep == WhatsAppApiOnboardingStep.Template;
    public bool IsGetStartedStep => CurrentStep == WhatsAppApiOnboardingStep.GetStarted;

    /// <summary>
    /// Workflow mode is the only mode that needs no approved template.
    /// </summary>
    private bool RequiresOnboardingTemplate =>
        SelectedMessagingMode != WhatsAppApiMessagingMode.Workflow;

    /// <summary>
    /// Filled by LoadFileHeadersAsync from the inspected spreadsheet. PlaceholderNames is rebuilt
    /// from these headers by RefreshPlaceholderNames.
    /// </summary>
    public ObservableCollection<string> FileHeaders { get; } = [];
    public ObservableCollection<string> PlaceholderNames { get; } = [];

    /// <summary>
    /// Meta template category used for onboarding.
    /// </summary>
    public string TemplateCategory => "UTILITY";

    /// <summary>
    /// Evaluates to the enum member name, "WhatsApp".
    /// </summary>
    public string TemplateChannel => nameof(CommunicationProvider.WhatsApp);

    /// <summary>
    /// The mode and file path are assigned before CurrentStep. Resuming on the Template page fires
    /// OnCurrentStepChanged before any headers are loaded, so a blank body first gets the generic
    /// CustomerName default. A saved template then overwrites that body through
    /// UpdateTemplateUiAsync.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            IsWorkflowModeAvailable = !string.IsNullOrWhiteSpace(_session.Current.ModuleType);
            var state = await _onboarding.GetStateAsync();
            SelectedMessagingMode = state.MessagingMode;
            FilePath = state.SampleFilePath;
            // See ResolveResumeStep for how the completed-step list and the mode choose the page.
            CurrentStep = ResolveResumeStep(state);

            WhatsAppPhoneNumberId = (await _connection.GetStatusAsync()).PhoneNumberId ?? string.Empty;
            WhatsAppWabaId = (await _connection.GetStatusAsync()).WabaId ?? string.Empty;
            // Without subscription verification, a connected status can only read "credentials
            // stored".
            await RefreshConnectionStatusAsync();

            // Headers are reloaded only when the saved file still exists. Otherwise FileHeaders
            // stays empty, FilePath stays set, and the file check falls to RunImportStepAsync.
            if (!string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath))
            {
                await LoadFileHeadersAsync(FilePath);
            }

            // If a template was saved earlier, its status is reloaded and the wizard may jump to
            // GetStarted. Otherwise the template fields get their defaults.
            if (state.OnboardingTemplateId is { } templateId)
            {
                await RefreshTemplateStatusAsync(templateId);
            }
            else
            {
                EnsureTemplateDefaults();
            }

            RefreshPlaceholderNames();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.Initialize");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The owner window is passed to the connection service. A failure shows its error. A result
    /// that is neither a failure nor connected ends with no message at all. On success the IDs are
    /// reloaded and the inbound subscription is verified.
    /// </summary>
    [RelayCommand]
    private async Task ConnectWithMetaAsync(IWin32Window? owner)
    {
        ErrorMessage = null;
        StatusMessage = null;
        IsBusy = true;
        try
        {
            var result = await _connection.ConnectWithMetaAsync(owner);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            if (!result.Value.Connected)
            {
                return;
            }

            StatusMessage = string.IsNullOrWhiteSpace(result.Value.Warning)
                ? "WhatsApp Business connected."
                : $"WhatsApp connected. {result.Value.Warning}";

            var status = await _connection.GetStatusAsync();
            WhatsAppPhoneNumberId = status.PhoneNumberId ?? string.Empty;
            WhatsAppWabaId = status.WabaId ?? string.Empty;
            await RefreshConnectionStatusAsync(verifySubscription: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.ConnectMeta");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stores the token, clears the field and saves the IDs, then tests and enables the connection.
    /// The status is refreshed with verification whether the test passed or not, so the status text
    /// shows what was actually stored.
    /// </summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        IsBusy = true;
        try
        {
            _connection.SaveAccessToken(WhatsAppAccessToken);
            // The token is cleared even if a later step fails, so a retry needs the token typed
            // again.
            WhatsAppAccessToken = string.Empty;
            await _connection.SaveIdsAsync(WhatsAppPhoneNumberId, WhatsAppWabaId);
            var result = await _connection.TestAndEnableAsync();
            await RefreshConnectionStatusAsync(verifySubscription: true);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                StatusMessage = "WhatsApp connection failed.";
                return;
            }

            StatusMessage = "WhatsApp Business API connected. Inbound documents are listening.";
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.TestConnection");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// FileHeaders and placeholders are cleared first. A blank path therefore leaves empty lists,
    /// and the saved SampleFilePath is left untouched. The path is saved to onboarding state only
    /// after its headers load. On failure FilePath is reset to null, which disables Next on the
    /// ImportData page.
    /// </summary>
    public async Task SetFilePathAsync(string? path)
    {
        FilePath = path;
        ErrorMessage = null;
        StatusMessage = null;
        FileHeaders.Clear();
        RefreshPlaceholderNames();

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await LoadFileHeadersAsync(path);
            var state = await _onboarding.GetStateAsync();
            state.SampleFilePath = path;
            await _onboarding.SaveStateAsync(state);
            StatusMessage = Path.GetFileName(path);

            // A body that is already filled is kept, so edits survive a file change here.
            // RunImportStepAsync, by contrast, rebuilds the body.
            if (string.IsNullOrWhiteSpace(TemplateBody))
            {
                TemplateBody = BuildDefaultTemplateBody();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.Import");
            FilePath = null;
        }
        finally
        {
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The Connect page asks the onboarding service whether WhatsApp is connected instead of
    /// reading ConnectionStatus. GetStarted has no case here, because CanGoNext is false on that
    /// page and completion goes through GetStartedCommand.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task GoNextAsync()
    {
        ErrorMessage = null;

        switch (CurrentStep)
        {
            case WhatsAppApiOnboardingStep.Connect:
                if (!await _onboarding.IsWhatsAppConnectedAsync())
                {
                    ErrorMessage = "Connect WhatsApp Business API before continuing.";
                    return;
                }

                await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.Connect);
                CurrentStep = WhatsAppApiOnboardingStep.ChooseMode;
                break;

            case WhatsAppApiOnboardingStep.ChooseMode:
                // Workflow mode needs a business module, which is reflected by
                // IsWorkflowModeAvailable.
                if (SelectedMessagingMode == WhatsAppApiMessagingMode.Workflow && !IsWorkflowModeAvailable)
                {
                    ErrorMessage = "Assign a business module before using workflow reminders.";
                    return;
                }

                await _onboarding.SetMessagingModeAsync(SelectedMessagingMode);
                await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.ChooseMode);
                // Marking ImportData and Template complete makes ResolveResumeStep and GoBack both
                // treat those pages as skipped in Workflow mode.
                if (SelectedMessagingMode == WhatsAppApiMessagingMode.Workflow)
                {
                    await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.ImportData);
                    await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.Template);
                    CurrentStep = WhatsAppApiOnboardingStep.GetStarted;
                }
                else
                {
                    CurrentStep = WhatsAppApiOnboardingStep.ImportData;
                }

                break;

            case WhatsAppApiOnboardingStep.ImportData:
                await RunImportStepAsync();
                break;

            case WhatsAppApiOnboardingStep.Template:
                await AdvanceFromTemplateStepAsync();
                break;
        }
    }

    /// <summary>
    /// Only the visible page changes. No step is unmarked, so a restart still resumes at the later
    /// step. From GetStarted, Workflow mode returns to ChooseMode, matching the pages it skipped
    /// going forward.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        ErrorMessage = null;
        CurrentStep = CurrentStep switch
        {
            WhatsAppApiOnboardingStep.ChooseMode => WhatsAppApiOnboardingStep.Connect,
            WhatsAppApiOnboardingStep.ImportData => WhatsAppApiOnboardingStep.ChooseMode,
            WhatsAppApiOnboardingStep.Template => WhatsAppApiOnboardingStep.ImportData,
            WhatsAppApiOnboardingStep.GetStarted =>
                RequiresOnboardingTemplate
                    ? WhatsAppApiOnboardingStep.Template
                    : WhatsAppApiOnboardingStep.ChooseMode,
            _ => CurrentStep
        };
    }

    /// <summary>
    /// Template approval is checked again with the onboarding service instead of trusting
    /// IsTemplateApproved. ContinueAfterLicensingAsync runs only after the step mark and
    /// CompleteAsync have both succeeded.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGetStarted))]
    private async Task GetStartedAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (RequiresOnboardingTemplate && !await _onboarding.HasApprovedTemplateAsync())
            {
                ErrorMessage = "An approved WhatsApp template is required before continuing.";
                return;
            }

            await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.GetStarted);
            await _onboarding.CompleteAsync();
            await _appStartup.ContinueAfterLicensingAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.Complete");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The template ID comes from the saved onboarding state, not from the UI fields. The Guid
    /// overload further down is a separate helper used by InitializeAsync.
    /// </summary>
    [RelayCommand]
    private async Task RefreshTemplateStatusAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        if ((await _onboarding.GetStateAsync()).OnboardingTemplateId is not { } templateId)
        {
            ErrorMessage = "Save a template before refreshing approval status.";
            return;
        }

        IsBusy = true;
        try
        {
            var refreshed = await _templateRepository.RefreshStatusAsync(templateId);
            if (refreshed.IsFailure)
            {
                ErrorMessage = refreshed.Error.Message;
                return;
            }

            await UpdateTemplateUiAsync(refreshed.Value);
            StatusMessage = "Approval status refreshed.";
            await AdvanceIfApprovedAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.RefreshTemplate");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Save and Submit share PersistTemplateAsync; only Submit goes on to request Meta approval.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveTemplate))]
    private async Task SaveTemplateAsync()
    {
        await PersistTemplateAsync(submitForApproval: false);
    }

    [RelayCommand(CanExecute = nameof(CanSaveTemplate))]
    private async Task SubmitTemplateAsync()
    {
        await PersistTemplateAsync(submitForApproval: true);
    }

    /// <summary>
    /// Runs on every CurrentStep assignment, including those from InitializeAsync, GoBack and
    /// AdvanceIfApprovedAsync.
    /// </summary>
    partial void OnCurrentStepChanged(WhatsAppApiOnboardingStep value)
    {
        if (value == WhatsAppApiOnboardingStep.Template)
        {
            EnsureTemplateDefaults();
            RefreshPlaceholderNames();
        }
    }

    /// <summary>
    /// Only a blank code actually changes here. For example, "" becomes "onboarding_adhoc", while
    /// "my_code" is left as it is. Placeholders are rebuilt on every mode change.
    /// </summary>
    partial void OnSelectedMessagingModeChanged(WhatsAppApiMessagingMode value)
    {
        if (string.IsNullOrWhiteSpace(TemplateCode) || TemplateCode == DefaultAdHocTemplateCode)
        {
            TemplateCode = DefaultAdHocTemplateCode;
        }

        RefreshPlaceholderNames();
    }

    /// <summary>
    /// Next is always allowed on Connect and ChooseMode, because the real checks run inside
    /// GoNextAsync.
    /// </summary>
    private bool CanGoNext()
    {
        if (IsBusy)
        {
            return false;
        }

        return CurrentStep switch
        {
            WhatsAppApiOnboardingStep.Connect => true,
            WhatsAppApiOnboardingStep.ChooseMode => true,
            WhatsAppApiOnboardingStep.ImportData => HasFilePath,
            WhatsAppApiOnboardingStep.Template => IsTemplateApproved,
            _ => false
        };
    }

    private bool CanSaveTemplate()
        => !IsBusy
           && !string.IsNullOrWhiteSpace(TemplateName)
           && !string.IsNullOrWhiteSpace(TemplateCode)
           && !string.IsNullOrWhiteSpace(TemplateBody);

    private bool CanGoBack()
        => !IsBusy && CurrentStep is
            WhatsAppApiOnboardingStep.ChooseMode or
            WhatsAppApiOnboardingStep.ImportData or
            WhatsAppApiOnboardingStep.Template or
            WhatsAppApiOnboardingStep.GetStarted;

    /// <summary>
    /// In Workflow mode this is true on the GetStarted page whenever the view model is not busy.
    /// Other modes also need IsTemplateApproved.
    /// </summary>
    private bool CanGetStarted()
        => !IsBusy && IsGetStartedStep && (!RequiresOnboardingTemplate || IsTemplateApproved);

    /// <summary>
    /// The file is inspected again even if its headers were already loaded. The body is then
    /// rebuilt from FileHeaders without any condition, which replaces any edited body. After that
    /// the step is marked complete and the Template page opens.
    /// </summary>
    private async Task RunImportStepAsync()
    {
        if (!HasFilePath)
        {
            ErrorMessage = "Select a spreadsheet file to continue.";
            return;
        }

        IsBusy = true;
        try
        {
            var inspected = await _importService.InspectAsync(FilePath);
            if (inspected.IsFailure)
            {
                ErrorMessage = inspected.Error.Message;
                return;
            }

            StatusMessage = $"File validated with {inspected.Value.Headers.Count} columns.";
            TemplateBody = BuildDefaultTemplateBody();
            EnsureTemplateDefaults();
            RefreshPlaceholderNames();
            await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.ImportData);
            CurrentStep = WhatsAppApiOnboardingStep.Template;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.Import");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike AdvanceIfApprovedAsync, this shows an error when the template is not yet approved.
    /// </summary>
    private async Task AdvanceFromTemplateStepAsync()
    {
        if (!IsTemplateApproved)
        {
            ErrorMessage = "Submit the template and wait until Meta marks it Approved before continuing.";
            return;
        }

        await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.Template);
        CurrentStep = WhatsAppApiOnboardingStep.GetStarted;
        StatusMessage = "Template approved. You can get started.";
    }

    /// <summary>
    /// Calls CanSaveTemplate again because AdvanceFromTemplate is not the only caller path; the
    /// commands invoke this method directly. The upsert uses the saved template ID, or null to
    /// create a new one. The returned ID is saved to state before any submission, so a later
    /// refresh can still find the template if submitting fails.
    /// </summary>
    private async Task PersistTemplateAsync(bool submitForApproval)
    {
        if (!CanSaveTemplate())
        {
            ErrorMessage = "Name, code, and body are required.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        ShouldFocusCode = false;
        try
        {
            var state = await _onboarding.GetStateAsync();
            // Code and name are trimmed. The body is sent exactly as entered.
            var saved = await _templateRepository.SaveAsync(new UpsertDesktopTemplateRequest
            {
                Id = state.OnboardingTemplateId,
                Code = TemplateCode.Trim(),
                Name = TemplateName.Trim(),
                Content = TemplateBody,
                MetaCategory = TemplateCategory,
                Channel = CommunicationProvider.WhatsApp,
                Language = string.IsNullOrWhiteSpace(TemplateLanguage) ? "en" : TemplateLanguage.Trim()
            });

            if (saved.IsFailure)
            {
                ErrorMessage = saved.Error.Message;
                return;
            }

            state.OnboardingTemplateId = saved.Value.Id;
            await _onboarding.SaveStateAsync(state);
            await UpdateTemplateUiAsync(saved.Value);

            if (!submitForApproval)
            {
                StatusMessage = "Template saved locally.";
                return;
            }

            var submitted = await _templateRepository.SubmitForApprovalAsync(saved.Value.Id);
            ShouldFocusCode = submitted.IsSuccess && submitted.Value?.ShouldFocusCode == true;
            if (submitted.IsFailure)
            {
                ErrorMessage = submitted.Error.Message;
                TemplateStatus = "Submit failed";
                return;
            }

            // Reloading after submission shows the status the repository recorded. If the reload
            // finds nothing, the code below falls back to showing Pending.
            var refreshedTemplate = await _templateRepository.GetByIdAsync(saved.Value.Id);
            if (refreshedTemplate is not null)
            {
                await UpdateTemplateUiAsync(refreshedTemplate);
            }

            var result = submitted.Value;
            StatusMessage = FormatSubmitMessage(result);
            // A cancelled submission keeps its message but does not change the status or the page.
            if (result.Outcome == TemplateSubmitOutcome.Cancelled)
            {
                return;
            }

            if (refreshedTemplate is null)
            {
                TemplateStatus = "Pending";
                IsTemplateSubmitted = true;
            }

            // The wizard moves forward only if the template is already reported as approved. A
            // Pending template stays on the Template page.
            await AdvanceIfApprovedAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WhatsAppOnboarding.Template");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Throws on inspection failure so that the caller's catch block shows the message.
    /// SetFilePathAsync also clears FilePath in that case.
    /// </summary>
    private async Task LoadFileHeadersAsync(string path)
    {
        var inspected = await _importService.InspectAsync(path);
        if (inspected.IsFailure)
        {
            throw new InvalidOperationException(inspected.Error.Message);
        }

        FileHeaders.Clear();
        foreach (var header in inspected.Value.Headers)
        {
            FileHeaders.Add(header);
        }

        RefreshPlaceholderNames();
    }

    private void EnsureTemplateDefaults()
    {
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            TemplateName = "Onboarding template";
        }

        if (string.IsNullOrWhiteSpace(TemplateCode) || TemplateCode == DefaultAdHocTemplateCode)
        {
            TemplateCode = DefaultAdHocTemplateCode;
        }

        if (string.IsNullOrWhiteSpace(TemplateLanguage))
        {
            TemplateLanguage = "en";
        }

        if (string.IsNullOrWhiteSpace(TemplateBody))
        {
            TemplateBody = BuildDefaultTemplateBody();
        }
    }

    /// <summary>
    /// Blank headers are dropped, and headers that differ only in case collapse into one entry.
    /// </summary>
    private void RefreshPlaceholderNames()
    {
        PlaceholderNames.Clear();
        foreach (var header in FileHeaders.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            PlaceholderNames.Add(header);
        }
    }

    /// <summary>
    /// Each header is wrapped in double braces and at most three are used. For example, headers
    /// Name, Amount, Due and Extra give "Hello {{Name}} {{Amount}} {{Due}}." Unlike
    /// PlaceholderNames, blank and duplicate headers are not filtered out here.
    /// </summary>
    private string BuildDefaultTemplateBody()
    {
        if (FileHeaders.Count == 0)
        {
            return "Hello {{CustomerName}}, this is a message from your business.";
        }

        var parts = FileHeaders.Take(3).Select(header => $"{{{{{header}}}}}");
        return "Hello " + string.Join(" ", parts) + ".";
    }

    /// <summary>
    /// Subscription state is reported only when verifySubscription is true; otherwise a connection
    /// reads as "credentials stored". When not connected, a stored token leads to a prompt for the
    /// two IDs.
    /// </summary>
    private async Task RefreshConnectionStatusAsync(bool verifySubscription = false)
    {
        var status = await _connection.GetStatusAsync(verifySubscription);
        ConnectionStatus = status.IsConnected
            ? verifySubscription
                ? status.IsWabaSubscribed
                    ? "Status: Connected (inbound listening)"
                    : "Status: Connected (inbound not subscribed)"
                : "Status: Connected (credentials stored)"
            : status.HasAccessToken
                ? "Status: Token stored — enter Phone Number ID and WABA ID"
                : "Status: Not connected";
    }

    /// <summary>
    /// A missing template sets "Not found" and leaves the other template fields unchanged.
    /// </summary>
    private async Task RefreshTemplateStatusAsync(Guid templateId)
    {
        var template = await _templateRepository.GetByIdAsync(templateId);
        if (template is null)
        {
            TemplateStatus = "Not found";
            return;
        }

        await UpdateTemplateUiAsync(template);
        await AdvanceIfApprovedAsync();
    }

    /// <summary>
    /// Does nothing in Workflow mode or when approval is missing. Called from InitializeAsync, a
    /// resumed Template page with an approved template jumps straight to GetStarted.
    /// </summary>
    private async Task AdvanceIfApprovedAsync()
    {
        if (!RequiresOnboardingTemplate || !IsTemplateApproved)
        {
            return;
        }

        await _onboarding.MarkStepCompleteAsync(WhatsAppApiOnboardingStep.Template);
        CurrentStep = WhatsAppApiOnboardingStep.GetStarted;
        StatusMessage = "Template approved. You can get started.";
    }

    /// <summary>
    /// Overwrites every template field with the stored values, which replaces unsaved edits. The
    /// method runs synchronously despite returning a Task. Rejected counts as not submitted, and
    /// its reason is shown only when one is present.
    /// </summary>
    private Task UpdateTemplateUiAsync(Template template)
    {
        TemplateName = template.Name;
        TemplateCode = template.Code;
        TemplateLanguage = template.Language;
        TemplateBody = template.Content;
        TemplateStatus = template.WhatsAppApprovalStatus.ToString();
        IsTemplateApproved = template.WhatsAppApprovalStatus is WhatsAppApprovalStatus.Approved;

        IsTemplateSubmitted = template.WhatsAppApprovalStatus is
            WhatsAppApprovalStatus.Pending or
            WhatsAppApprovalStatus.Approved or
            WhatsAppApprovalStatus.Paused;

        if (template.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Rejected
            && !string.IsNullOrWhiteSpace(template.MetaRejectionReason))
        {
            ErrorMessage = template.MetaRejectionReason;
        }

        // Rechecks Next and GetStarted even when the approval flag kept its old value, because the
        // generated setter raises notifications only on an actual change.
        GoNextCommand.NotifyCanExecuteChanged();
        GetStartedCommand.NotifyCanExecuteChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any warning is appended after the message, separated by a space.
    /// </summary>
    private static string FormatSubmitMessage(TemplateSubmitResult submit)
        => string.IsNullOrWhiteSpace(submit.Warning)
            ? submit.Message
            : $"{submit.Message} {submit.Warning}";

    /// <summary>
    /// An IsComplete flag or a completed GetStarted step always wins. Otherwise the first
    /// unfinished step is chosen in wizard order. Example: completed {Connect, ChooseMode} with
    /// Workflow mode gives GetStarted. The same set with another mode gives ImportData, and adding
    /// ImportData gives Template.
    /// </summary>
    private static WhatsAppApiOnboardingStep ResolveResumeStep(
        WhatsAppApiOnboardingState state)
    {
        var completed = WhatsAppApiOnboardingService.DeserializeSteps(state.CompletedStepsJson);
        if (state.IsComplete || completed.Contains(WhatsAppApiOnboardingStep.GetStarted))
        {
            return WhatsAppApiOnboardingStep.GetStarted;
        }

        if (!completed.Contains(WhatsAppApiOnboardingStep.Connect))
        {
            return WhatsAppApiOnboardingStep.Connect;
        }

        if (!completed.Contains(WhatsAppApiOnboardingStep.ChooseMode))
        {
            return WhatsAppApiOnboardingStep.ChooseMode;
        }

        if (state.MessagingMode == WhatsAppApiMessagingMode.Workflow)
        {
            return WhatsAppApiOnboardingStep.GetStarted;
        }

        if (!completed.Contains(WhatsAppApiOnboardingStep.ImportData))
        {
            return WhatsAppApiOnboardingStep.ImportData;
        }

        if (!completed.Contains(WhatsAppApiOnboardingStep.Template))
        {
            return WhatsAppApiOnboardingStep.Template;
        }

        return WhatsAppApiOnboardingStep.GetStarted;
    }
}
