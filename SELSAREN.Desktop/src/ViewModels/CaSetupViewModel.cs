/*
 * Runs a multi-phase setup wizard that walks through each loaded filing package, then its
 * workflow, then each workflow step, then an optional custom filing with its own steps, and
 * finally the documents root folder and the reply keywords. Each Next press saves the current form
 * through the orchestrator, reloads the affected package where needed, and only then changes
 * phase. The filing, step and new-step indices, together with the set of submitted template ids,
 * are shared state that GoNext, GoBack and SubmitTemplate all read and advance. InitializeAsync
 * has to run before navigation, because it loads the packages the indices point into. Steps that
 * require a WhatsApp template keep Next disabled until their template has been submitted.
 */
using System.Collections.ObjectModel;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Views;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Communication;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using Constants = SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Desktop.Services.Templates;

namespace SELSAREN.Desktop.ViewModels;

public partial class CaSetupViewModel : ObservableObject
{
    private readonly ICaSetupOrchestrator _orchestrator;
    private readonly IAppStartupService _appStartupService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Filing packages loaded by the orchestrator. The list is replaced wholesale by ReplacePackage
    /// or a full reload, and entries keep their order, so _filingIndex stays valid across
    /// refreshes.
    /// </summary>
    private IReadOnlyList<CaSetupFilingPackage> _packages = Array.Empty<CaSetupFilingPackage>();
    /// <summary>
    /// Position of the filing currently shown in _packages. GetCurrentPackage returns null when
    /// this is out of range, for example when no packages loaded.
    /// </summary>
    private int _filingIndex;
    /// <summary>
    /// Position of the step currently shown within the current package's Steps. It is reset to 0 on
    /// entering the steps and set to the last step when GoBack lands on a previous filing.
    /// </summary>
    private int _stepIndex;
    /// <summary>
    /// Template ids submitted during this session. LoadStepIntoForm and LoadNewStepIntoForm consult
    /// it so a step stays marked as submitted after moving away and back, even if a reloaded
    /// package does not report the submission.
    /// </summary>
    private readonly HashSet<Guid> _submittedTemplateIds = new();
    /// <summary>
    /// Set by InitializeAsync and read by FinishAsync to choose between going to HomeView and
    /// continuing the startup sequence.
    /// </summary>
    private bool _openedFromShell;

    /// <summary>
    /// Drafts for the custom workflow's steps. The same draft objects are also held in NewSteps, so
    /// edits written by CaptureNewStepFromForm appear in both.
    /// </summary>
    private readonly List<CaSetupNewStepDraft> _newSteps = new();
    /// <summary>
    /// Index into _newSteps of the draft currently loaded in the shared step and template form
    /// fields.
    /// </summary>
    private int _newStepIndex;
    /// <summary>
    /// Id of the custom workflow returned by BeginNewFilingAsync. It is null until that call
    /// succeeds and is cleared again once the workflow is finalized.
    /// </summary>
    private Guid? _newWorkflowId;
    /// <summary>
    /// Draft indices already added to the custom workflow. This stops a step from being added twice
    /// when both Submit and Next run for the same draft.
    /// </summary>
    private readonly HashSet<int> _newStepsPersisted = new();
    /// <summary>
    /// Maps a draft index to the template id returned when that step was added, which
    /// SubmitTemplate passes on and LoadNewStepIntoForm looks up in _submittedTemplateIds.
    /// </summary>
    private readonly Dictionary<int, Guid> _newStepTemplateIds = new();

    /// <summary>
    /// Every phase change refreshes the Is*Step flags that the view binds to, and re-queries Next,
    /// Back and Finish, since their availability depends on the phase.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIntroStep))]
    [NotifyPropertyChangedFor(nameof(IsFilingTypeStep))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowStep))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowStepDetailStep))]
    [NotifyPropertyChangedFor(nameof(IsAddNewPromptStep))]
    [NotifyPropertyChangedFor(nameof(IsAddNewFilingStep))]
    [NotifyPropertyChangedFor(nameof(IsAddNewStepsStep))]
    [NotifyPropertyChangedFor(nameof(IsDocumentsRootStep))]
    [NotifyPropertyChangedFor(nameof(IsKeywordsStep))]
    [NotifyPropertyChangedFor(nameof(IsCompleteStep))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    private CaSetupPhase _currentPhase = CaSetupPhase.Intro;

    [ObservableProperty]
    private string _progressText = "CA Setup";

    [ObservableProperty]
    private string _introText =
        "Review each filing type and its reminder workflow, edit steps and message templates, then submit templates to WhatsApp for approval. You can add a custom filing type afterward, and finish by choosing where documents are stored and which reply keywords mean \"submitted\". Change filing types and reminder steps here anytime. Open Templates for one-time WhatsApp messages.";

    [ObservableProperty] private string _filingCode = string.Empty;
    [ObservableProperty] private string _filingName = string.Empty;
    [ObservableProperty] private string _filingDescription = string.Empty;
    [ObservableProperty] private string _paymentFrequency = "Monthly";
    [ObservableProperty] private int _defaultMonth = 9;
    [ObservableProperty] private int _dayOfMonth = 30;
    [ObservableProperty] private bool _filingIsActive = true;

    [ObservableProperty] private string _workflowName = string.Empty;
    [ObservableProperty] private string _workflowDescription = string.Empty;
    [ObservableProperty] private bool _workflowIsActive = true;
    [ObservableProperty] private bool _hasWorkflow;

    [ObservableProperty] private string _stepName = string.Empty;
    [ObservableProperty] private int _stepOffsetDays;
    [ObservableProperty] private bool _stepIsActive = true;

    [ObservableProperty] private string _templateCode = string.Empty;
    [ObservableProperty] private string _templateName = string.Empty;
    /// <summary>
    /// The template body gates SubmitTemplateCommand, so the command is re-queried on each edit of
    /// the body.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private string _templateContent = string.Empty;
    [ObservableProperty] private string _templateApprovalStatus = string.Empty;
    /// <summary>
    /// Together with TemplateSubmitRequired, this decides whether Next is enabled on a step phase
    /// (see CanGoNext).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _isTemplateSubmitted;

    /// <summary>
    /// Starts true, but the load methods recompute it for each step: for existing steps it is true
    /// only for unsubmitted WhatsAppApi steps, and for new steps it is true until the step is
    /// submitted.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _templateSubmitRequired = true;

    [ObservableProperty] private string _newFilingCode = string.Empty;
    [ObservableProperty] private string _newFilingName = string.Empty;
    [ObservableProperty] private string _newFilingDescription = string.Empty;
    [ObservableProperty] private string _newPaymentFrequency = "Monthly";
    /// <summary>
    /// The custom-filing schedule defaults to today's month and day. StartAddNew resets it the same
    /// way.
    /// </summary>
    [ObservableProperty] private int _newDefaultMonth = DateTime.Today.Month;
    [ObservableProperty] private int _newDayOfMonth = DateTime.Today.Day;
    [ObservableProperty] private bool _newFilingIsActive = true;
    [ObservableProperty] private string _newWorkflowName = string.Empty;
    [ObservableProperty] private string _newWorkflowDescription = string.Empty;
    [ObservableProperty] private bool _newWorkflowIsActive = true;

    [ObservableProperty] private string _documentsRootFolder = string.Empty;
    /// <summary>
    /// Prefilled with the shared default keywords joined by ", ". InitializeAsync then overwrites
    /// it with the stored value.
    /// </summary>
    [ObservableProperty] private string _submittedKeywords = string.Join(", ", Constants.WhatsAppInboundKeywords.DefaultSubmittedKeywords);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// While busy, all four commands are disabled, which keeps a second async operation from
    /// starting mid-save.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private bool _isBusy;

    /// <summary>
    /// Only the fixed option lists and empty collections are built here. Loading data waits for
    /// InitializeAsync.
    /// </summary>
    public CaSetupViewModel(
        ICaSetupOrchestrator orchestrator,
        IAppStartupService appStartupService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _orchestrator = orchestrator;
        _appStartupService = appStartupService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        FrequencyOptions = new[] { "Monthly", "Quarterly", "Yearly" };
        // Builds twelve entries, 1 through 12, each with that month's full name. The DateOnly only
        // serves to format the name, so the year has no effect.
        MonthOptions = Enumerable.Range(1, 12)
            .Select(month => new MonthOption(month, new DateOnly(2026, month, 1).ToString("MMMM")))
            .ToList();
        NewSteps = new ObservableCollection<CaSetupNewStepDraft>();
        PlaceholderNames = new ObservableCollection<string>();
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsIntroStep => CurrentPhase == CaSetupPhase.Intro;

    public bool IsFilingTypeStep => CurrentPhase == CaSetupPhase.FilingType;

    public bool IsWorkflowStep => CurrentPhase == CaSetupPhase.Workflow;

    public bool IsWorkflowStepDetailStep => CurrentPhase == CaSetupPhase.WorkflowStep;

    public bool IsAddNewPromptStep => CurrentPhase == CaSetupPhase.AddNewPrompt;

    public bool IsAddNewFilingStep => CurrentPhase == CaSetupPhase.AddNewFiling;

    public bool IsAddNewStepsStep => CurrentPhase == CaSetupPhase.AddNewSteps;

    public bool IsDocumentsRootStep => CurrentPhase == CaSetupPhase.DocumentsRoot;

    public bool IsKeywordsStep => CurrentPhase == CaSetupPhase.Keywords;

    public bool IsCompleteStep => CurrentPhase == CaSetupPhase.Complete;

    /// <summary>
    /// Shows the month picker when the existing filing is Yearly, or when the custom-filing phase
    /// is active and its frequency is Yearly. Both frequency setters, and LoadFilingIntoForm, raise
    /// a change for it.
    /// </summary>
    public bool ShowMonthPicker =>
        string.Equals(PaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase)
        || (IsAddNewFilingStep && string.Equals(NewPaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<string> FrequencyOptions { get; }

    public IReadOnlyList<MonthOption> MonthOptions { get; }

    public ObservableCollection<CaSetupNewStepDraft> NewSteps { get; }

    public ObservableCollection<string> PlaceholderNames { get; }

    partial void OnPaymentFrequencyChanged(string value) => OnPropertyChanged(nameof(ShowMonthPicker));

    partial void OnNewPaymentFrequencyChanged(string value) => OnPropertyChanged(nameof(ShowMonthPicker));

    public async Task InitializeAsync(object? parameter = null)
    {
        // A parameter of boolean true or the string "reopen" marks the wizard as opened from the
        // shell. Null or any other value means first-run startup.
        _openedFromShell = parameter is true or "reopen";
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            RefreshPlaceholderNames();
            // A reload restarts the walk at the first filing and its first step, and forgets
            // earlier submissions recorded in memory.
            _packages = await _orchestrator.LoadOotbPackagesAsync();
            _filingIndex = 0;
            _stepIndex = 0;
            _submittedTemplateIds.Clear();

            var root = await _orchestrator.GetDocumentsRootAsync();
            // A missing stored root shows as an empty field, which the DocumentsRoot phase then
            // rejects.
            DocumentsRootFolder = root ?? string.Empty;

            var keywords = await _orchestrator.GetSubmittedKeywordsAsync();
            SubmittedKeywords = keywords;

            // The phase is set before UpdateProgress so the progress text matches the intro.
            CurrentPhase = CaSetupPhase.Intro;
            UpdateProgress();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "CaSetup.Initialize");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each case validates and saves the current phase before choosing the next one. An early
    /// return leaves the phase unchanged and shows the ErrorMessage that the helper set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task GoNextAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        IsBusy = true;
        try
        {
            switch (CurrentPhase)
            {
                // With no packages, the wizard jumps straight to the custom-filing prompt.
                // Otherwise the first package is loaded into the form.
                case CaSetupPhase.Intro:
                    if (_packages.Count == 0)
                    {
                        CurrentPhase = CaSetupPhase.AddNewPrompt;
                    }
                    else
                    {
                        LoadFilingIntoForm(_packages[0]);
                        CurrentPhase = CaSetupPhase.FilingType;
                    }

                    break;

                // A filing without a workflow skips the Workflow and step phases entirely, and
                // AdvanceAfterFiling moves on to the next filing or to the prompt.
                case CaSetupPhase.FilingType:
                    if (!await SaveCurrentFilingAsync())
                    {
                        return;
                    }

                    // HasWorkflow is read after the save, because SaveCurrentFilingAsync reloads
                    // the form from the refreshed package.
                    CurrentPhase = HasWorkflow ? CaSetupPhase.Workflow : AdvanceAfterFiling();
                    break;

                case CaSetupPhase.Workflow:
                    if (!await SaveCurrentWorkflowActiveAsync())
                    {
                        return;
                    }

                    // An inactive workflow, or one with no steps, skips the step phases. When the
                    // package is null, `Count is null` also takes this branch.
                    if (!WorkflowIsActive || GetCurrentPackage()?.Steps.Count is null or 0)
                    {
                        CurrentPhase = AdvanceAfterFiling();
                    }
                    else
                    {
                        _stepIndex = 0;
                        LoadStepIntoForm(GetCurrentPackage()!.Steps[0]);
                        CurrentPhase = CaSetupPhase.WorkflowStep;
                    }

                    break;

                // Saves the step and checks the submit gate, then either loads the next step in
                // place without changing phase, or leaves this filing once the last step is
                // passed.
                case CaSetupPhase.WorkflowStep:
                    if (!await SaveAndGateCurrentStepAsync())
                    {
                        return;
                    }

                    // The package is re-read because SaveAndGateCurrentStepAsync may have replaced
                    // it with a reloaded copy.
                    var package = GetCurrentPackage();
                    if (package is not null && _stepIndex + 1 < package.Steps.Count)
                    {
                        _stepIndex++;
                        LoadStepIntoForm(package.Steps[_stepIndex]);
                    }
                    else
                    {
                        CurrentPhase = AdvanceAfterFiling();
                    }

                    break;

                case CaSetupPhase.AddNewPrompt:
                    CurrentPhase = CaSetupPhase.DocumentsRoot;
                    break;

                // The order is fixed: validate the fields, seed default drafts if none exist,
                // create the filing and an empty workflow on the server, then start editing draft
                // 0.
                case CaSetupPhase.AddNewFiling:
                    if (!ValidateNewFiling())
                    {
                        return;
                    }

                    EnsureDefaultNewSteps();
                    if (!await BeginNewFilingWorkflowAsync())
                    {
                        return;
                    }

                    CurrentPhase = CaSetupPhase.AddNewSteps;
                    _newStepIndex = 0;
                    LoadNewStepIntoForm(0);
                    break;

                // Each draft is persisted and gated before moving on. After the last draft, the
                // workflow is finalized, the packages are reloaded, and the per-workflow state is
                // cleared so another custom filing can start fresh.
                case CaSetupPhase.AddNewSteps:
                    if (!await PersistAndGateNewStepAsync())
                    {
                        return;
                    }

                    if (_newStepIndex + 1 < _newSteps.Count)
                    {
                        _newStepIndex++;
                        LoadNewStepIntoForm(_newStepIndex);
                    }
                    else
                    {
                        // If finalizing fails, the wizard stays on the last step, and
                        // _newWorkflowId stays set so Next can retry the finalize.
                        if (!await FinalizeNewWorkflowUploadAsync())
                        {
                            return;
                        }

                        CurrentPhase = CaSetupPhase.AddNewPrompt;
                        StatusMessage = "Filing type and workflow created.";
                        _newWorkflowId = null;
                        _newStepsPersisted.Clear();
                        _newStepTemplateIds.Clear();
                    }

                    break;

                // The folder must already exist. The path is trimmed only for the existence check
                // and is passed to the orchestrator exactly as entered.
                case CaSetupPhase.DocumentsRoot:
                    if (string.IsNullOrWhiteSpace(DocumentsRootFolder) || !Directory.Exists(DocumentsRootFolder.Trim()))
                    {
                        ErrorMessage = "Choose an existing documents root folder.";
                        return;
                    }

                    await _orchestrator.SetDocumentsRootAsync(DocumentsRootFolder);
                    CurrentPhase = CaSetupPhase.Keywords;
                    break;

                // Only blank input is rejected here. The orchestrator receives the keyword string
                // as typed, without splitting it.
                case CaSetupPhase.Keywords:
                    if (string.IsNullOrWhiteSpace(SubmittedKeywords))
                    {
                        ErrorMessage = "Enter at least one document-submitted keyword.";
                        return;
                    }

                    // Setup is marked complete as soon as the keywords are saved, before Finish is
                    // pressed.
                    await _orchestrator.SetSubmittedKeywordsAsync(SubmittedKeywords);
                    await _orchestrator.MarkSetupCompleteAsync();
                    CurrentPhase = CaSetupPhase.Complete;
                    break;
            }

            UpdateProgress();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "CaSetup.GoNext");
        }
        finally
        {
            // Re-queries the commands after all state changes, including index moves that do not
            // change CurrentPhase.
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
            GoBackCommand.NotifyCanExecuteChanged();
            FinishCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Back never saves the form. It only reloads stored values, except in AddNewSteps, where the
    /// current form is copied into its draft first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        ErrorMessage = null;
        StatusMessage = null;

        switch (CurrentPhase)
        {
            // From the first filing, Back returns to the intro. From a later filing, it lands on
            // the deepest phase the previous filing would have reached going forward: its last
            // step, its workflow page, or its filing page.
            case CaSetupPhase.FilingType:
                if (_filingIndex > 0)
                {
                    _filingIndex--;
                    var package = _packages[_filingIndex];
                    LoadFilingIntoForm(package);
                    // This mirrors the forward rules, where an inactive workflow or one with no
                    // steps stops at the Workflow phase.
                    if (package.Workflow is not null && package.Workflow.IsActive && package.Steps.Count > 0)
                    {
                        _stepIndex = package.Steps.Count - 1;
                        LoadStepIntoForm(package.Steps[_stepIndex]);
                        CurrentPhase = CaSetupPhase.WorkflowStep;
                    }
                    else if (package.Workflow is not null)
                    {
                        CurrentPhase = CaSetupPhase.Workflow;
                    }
                    else
                    {
                        CurrentPhase = CaSetupPhase.FilingType;
                    }
                }
                else
                {
                    CurrentPhase = CaSetupPhase.Intro;
                }

                break;

            case CaSetupPhase.Workflow:
                CurrentPhase = CaSetupPhase.FilingType;
                break;

            // Walks back through steps in place, and leaves for the Workflow phase after step 0.
            // The package is not null here, because this phase is only reached through a loaded
            // package.
            case CaSetupPhase.WorkflowStep:
                if (_stepIndex > 0)
                {
                    _stepIndex--;
                    LoadStepIntoForm(GetCurrentPackage()!.Steps[_stepIndex]);
                }
                else
                {
                    CurrentPhase = CaSetupPhase.Workflow;
                }

                break;

            // Re-enters the last loaded package, which after a finalized custom filing includes
            // the newly reloaded list, and applies the same deepest-phase rule as stepping back
            // between filings.
            case CaSetupPhase.AddNewPrompt:
                if (_packages.Count > 0)
                {
                    _filingIndex = _packages.Count - 1;
                    LoadFilingIntoForm(_packages[_filingIndex]);
                    var package = _packages[_filingIndex];
                    if (package.Workflow is not null && package.Workflow.IsActive && package.Steps.Count > 0)
                    {
                        _stepIndex = package.Steps.Count - 1;
                        LoadStepIntoForm(package.Steps[_stepIndex]);
                        CurrentPhase = CaSetupPhase.WorkflowStep;
                    }
                    else if (package.Workflow is not null)
                    {
                        CurrentPhase = CaSetupPhase.Workflow;
                    }
                    else
                    {
                        CurrentPhase = CaSetupPhase.FilingType;
                    }
                }
                else
                {
                    CurrentPhase = CaSetupPhase.Intro;
                }

                break;

            case CaSetupPhase.AddNewFiling:
                CurrentPhase = CaSetupPhase.AddNewPrompt;
                break;

            // The current edits are copied into the draft without requiring a submit, so moving
            // back does not lose them.
            case CaSetupPhase.AddNewSteps:
                CaptureNewStepFromForm(requireSubmit: false);
                if (_newStepIndex > 0)
                {
                    _newStepIndex--;
                    LoadNewStepIntoForm(_newStepIndex);
                }
                else
                {
                    CurrentPhase = CaSetupPhase.AddNewFiling;
                }

                break;

            case CaSetupPhase.DocumentsRoot:
                CurrentPhase = CaSetupPhase.AddNewPrompt;
                break;

            case CaSetupPhase.Keywords:
                CurrentPhase = CaSetupPhase.DocumentsRoot;
                break;

            case CaSetupPhase.Complete:
                CurrentPhase = CaSetupPhase.Keywords;
                break;
        }

        UpdateProgress();
        GoNextCommand.NotifyCanExecuteChanged();
        GoBackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Resets every custom-filing field and empties the drafts, so EnsureDefaultNewSteps will seed
    /// the three defaults when Next is pressed on the filing page.
    /// </summary>
    [RelayCommand]
    private void StartAddNew()
    {
        NewFilingCode = string.Empty;
        NewFilingName = string.Empty;
        NewFilingDescription = string.Empty;
        NewPaymentFrequency = "Monthly";
        NewDefaultMonth = DateTime.Today.Month;
        NewDayOfMonth = DateTime.Today.Day;
        NewFilingIsActive = true;
        NewWorkflowName = string.Empty;
        NewWorkflowDescription = string.Empty;
        NewWorkflowIsActive = true;
        // Both collections are cleared together, keeping the private list and the bound collection
        // in step.
        _newSteps.Clear();
        NewSteps.Clear();
        CurrentPhase = CaSetupPhase.AddNewFiling;
        UpdateProgress();
        GoNextCommand.NotifyCanExecuteChanged();
        GoBackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Skips the custom filing and goes straight to the folder phase. Together with StartAddNew,
    /// this is how the prompt phase is left, since CanGoNext disables Next there.
    /// </summary>
    [RelayCommand]
    private void SkipAddNew()
    {
        CurrentPhase = CaSetupPhase.DocumentsRoot;
        UpdateProgress();
        GoNextCommand.NotifyCanExecuteChanged();
        GoBackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Saves the current form into its draft, appends a new draft, and switches the form to it.
    /// </summary>
    [RelayCommand]
    private void AddNewStepRow()
    {
        CaptureNewStepFromForm(requireSubmit: false);
        // The first draft gets offset -7 and later ones get 0. For example, with three drafts
        // already present, the new one is "Step 4" with offset 0.
        var draft = new CaSetupNewStepDraft
        {
            Name = $"Step {_newSteps.Count + 1}",
            OffsetDays = _newSteps.Count == 0 ? -7 : 0,
            IsActive = true,
            TemplateContent = string.Empty
        };
        _newSteps.Add(draft);
        NewSteps.Add(draft);
        _newStepIndex = _newSteps.Count - 1;
        LoadNewStepIntoForm(_newStepIndex);
        UpdateProgress();
    }

    /// <summary>
    /// Handles both step phases. An existing step is saved and then its stored template is
    /// submitted. A new draft is added to the workflow first, if needed, and its returned template
    /// id is then submitted.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubmitTemplate))]
    private async Task SubmitTemplateAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        IsBusy = true;
        try
        {
            // The step is saved first, so the stored content matches the body being submitted.
            if (CurrentPhase == CaSetupPhase.WorkflowStep)
            {
                var package = GetCurrentPackage();
                var step = package?.Steps.ElementAtOrDefault(_stepIndex);
                if (step is null)
                {
                    ErrorMessage = "Step was not found.";
                    return;
                }

                var saveResult = await _orchestrator.SaveStepAsync(
                    step.Step.Id,
                    StepName,
                    StepOffsetDays,
                    StepIsActive,
                    TemplateContent);
                if (saveResult.IsFailure)
                {
                    ErrorMessage = saveResult.Error.Message;
                    return;
                }

                // A null TemplateId is passed through unchanged. Only a non-null id is recorded in
                // _submittedTemplateIds below.
                var submitResult = await _orchestrator.SubmitStepTemplateAsync(
                    step.Step.TemplateId,
                    TemplateCode,
                    TemplateName,
                    TemplateContent);
                if (submitResult.IsFailure)
                {
                    ErrorMessage = submitResult.Error.Message;
                    return;
                }

                // A cancelled submit shows its message but leaves the Next gate closed.
                if (submitResult.Value.Outcome == TemplateSubmitOutcome.Cancelled)
                {
                    StatusMessage = submitResult.Value.Message;
                    return;
                }

                // Success opens the Next gate at once. The outcome name is shown as the approval
                // status.
                IsTemplateSubmitted = true;
                TemplateSubmitRequired = false;
                TemplateApprovalStatus = submitResult.Value.Outcome.ToString();
                StatusMessage = submitResult.Value.Message;
                if (step.Step.TemplateId is { } lid)
                {
                    _submittedTemplateIds.Add(lid);
                }

                // The package is reloaded so that revisiting the step reflects the server's
                // submitted and approval state.
                if (package is not null)
                {
                    var refreshed = await _orchestrator.LoadPackageAsync(package.FilingType.Id);
                    if (refreshed is not null)
                    {
                        ReplacePackage(refreshed);
                    }
                }
            }
            else if (CurrentPhase == CaSetupPhase.AddNewSteps)
            {
                // A blank body fails here with an error. Otherwise the form is copied into the
                // draft, so the step added next carries the latest edits.
                if (!CaptureNewStepFromForm(requireSubmit: false))
                {
                    return;
                }

                if (_newWorkflowId is null)
                {
                    ErrorMessage = "Create the filing type before submitting templates.";
                    return;
                }

                // The step is added only once per draft index. A second press reuses the template
                // id stored the first time.
                if (!_newStepsPersisted.Contains(_newStepIndex))
                {
                    var addResult = await _orchestrator.AddNewWorkflowStepAsync(_newWorkflowId.Value, _newSteps[_newStepIndex]);
                    if (addResult.IsFailure)
                    {
                        ErrorMessage = addResult.Error.Message;
                        return;
                    }

                    _newStepsPersisted.Add(_newStepIndex);
                    _newStepTemplateIds[_newStepIndex] = addResult.Value;
                }

                // The returned template id is also what marks this draft as submitted when
                // LoadNewStepIntoForm revisits it.
                var templateId = _newStepTemplateIds[_newStepIndex];
                var submitResult = await _orchestrator.SubmitStepTemplateAsync(
                    templateId,
                    TemplateCode,
                    TemplateName,
                    TemplateContent);

                if (submitResult.IsFailure)
                {
                    ErrorMessage = submitResult.Error.Message;
                    return;
                }

                if (submitResult.Value.Outcome == TemplateSubmitOutcome.Cancelled)
                {
                    StatusMessage = submitResult.Value.Message;
                    return;
                }

                IsTemplateSubmitted = true;
                TemplateSubmitRequired = false;
                TemplateApprovalStatus = submitResult.Value.Outcome.ToString();
                StatusMessage = submitResult.Value.Message;
                _submittedTemplateIds.Add(templateId);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "CaSetup.SubmitTemplate");
        }
        finally
        {
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
            SubmitTemplateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Marks setup complete again, then leaves: to HomeView when opened from the shell, otherwise
    /// by resuming app startup. Errors keep the user on the Complete page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFinish))]
    private async Task FinishAsync()
    {
        IsBusy = true;
        try
        {
            await _orchestrator.MarkSetupCompleteAsync();
            if (_openedFromShell)
            {
                _navigationService.NavigateTo<HomeView>();
                return;
            }

            await _appStartupService.ContinueAfterLicensingAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "CaSetup.Finish");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Next is off while busy, on Complete, and on the prompt. On a step phase that requires a
    /// submit, it mirrors IsTemplateSubmitted, and elsewhere it is on.
    /// </summary>
    private bool CanGoNext()
    {
        if (IsBusy || CurrentPhase is CaSetupPhase.Complete or CaSetupPhase.AddNewPrompt)
        {
            return false;
        }

        // The `is ... or ...` pattern binds before &&, so this reads: on either step phase, and a
        // submit is required.
        if (CurrentPhase is CaSetupPhase.WorkflowStep or CaSetupPhase.AddNewSteps && TemplateSubmitRequired)
        {
            return IsTemplateSubmitted;
        }

        return true;
    }

    private bool CanGoBack() => !IsBusy && CurrentPhase != CaSetupPhase.Intro;

    private bool CanFinish() => !IsBusy && CurrentPhase == CaSetupPhase.Complete;

    /// <summary>
    /// Submitting is disabled while the body is blank; TemplateContent re-queries this command
    /// whenever it changes.
    /// </summary>
    private bool CanSubmitTemplate() =>
        !IsBusy
        && CurrentPhase is CaSetupPhase.WorkflowStep or CaSetupPhase.AddNewSteps
        && !string.IsNullOrWhiteSpace(TemplateContent);

    /// <summary>
    /// Has a side effect besides returning the phase: when another filing exists it advances
    /// _filingIndex and loads that filing. For example, with 3 packages at index 2, it returns
    /// AddNewPrompt and leaves the index unchanged.
    /// </summary>
    private CaSetupPhase AdvanceAfterFiling()
    {
        if (_filingIndex + 1 < _packages.Count)
        {
            _filingIndex++;
            LoadFilingIntoForm(_packages[_filingIndex]);
            return CaSetupPhase.FilingType;
        }

        return CaSetupPhase.AddNewPrompt;
    }

    /// <summary>
    /// Returns null instead of throwing for an out-of-range index, such as 0 with no packages
    /// loaded.
    /// </summary>
    private CaSetupFilingPackage? GetCurrentPackage()
    {
        if (_filingIndex < 0 || _filingIndex >= _packages.Count)
        {
            return null;
        }

        return _packages[_filingIndex];
    }

    /// <summary>
    /// Swaps in the refreshed package by filing type id at the same position. If no package
    /// matches, the list is left as it was.
    /// </summary>
    private void ReplacePackage(CaSetupFilingPackage refreshed)
    {
        var list = _packages.ToList();
        var index = list.FindIndex(item => item.FilingType.Id == refreshed.FilingType.Id);
        if (index >= 0)
        {
            list[index] = refreshed;
            _packages = list;
        }
    }

    /// <summary>
    /// Copies a package into the filing and workflow fields. It does not touch step fields or
    /// _stepIndex.
    /// </summary>
    private void LoadFilingIntoForm(CaSetupFilingPackage package)
    {
        FilingCode = package.FilingType.Code;
        FilingName = package.FilingType.Name;
        FilingDescription = package.FilingType.Description ?? string.Empty;
        // A blank stored frequency shows as Monthly, and missing month or day values fall back to
        // today's date.
        PaymentFrequency = string.IsNullOrWhiteSpace(package.FilingType.DefaultPaymentFrequency)
            ? "Monthly"
            : package.FilingType.DefaultPaymentFrequency!;
        DefaultMonth = package.FilingType.DefaultMonth ?? DateTime.Today.Month;
        DayOfMonth = package.FilingType.DefaultDayOfMonth ?? DateTime.Today.Day;
        FilingIsActive = package.FilingType.IsActive;

        // With no workflow, HasWorkflow and WorkflowIsActive are both false, so FilingType's Next
        // skips the Workflow phase.
        HasWorkflow = package.Workflow is not null;
        WorkflowName = package.Workflow?.Name ?? string.Empty;
        WorkflowDescription = package.Workflow?.Description ?? string.Empty;
        WorkflowIsActive = package.Workflow?.IsActive ?? false;

        OnPropertyChanged(nameof(ShowMonthPicker));
    }

    /// <summary>
    /// Copies one step into the shared step and template fields, then recomputes the submit gate
    /// for it.
    /// </summary>
    private void LoadStepIntoForm(CaSetupStepPackage stepPackage)
    {
        // A null step name becomes "Step" plus the sequence number, for example "Step 2". The
        // template name falls back to that step name.
        StepName = stepPackage.Step.Name ?? $"Step {stepPackage.Step.Sequence}";
        StepOffsetDays = stepPackage.Step.OffsetDays;
        StepIsActive = stepPackage.Step.IsActive;
        TemplateCode = stepPackage.TemplateCode ?? string.Empty;
        TemplateName = stepPackage.TemplateName ?? StepName;
        TemplateContent = stepPackage.Step.TemplateContent ?? string.Empty;
        TemplateApprovalStatus = stepPackage.ApprovalStatus.ToString();

        // A step counts as submitted if the package says so, or if its template id was submitted
        // earlier in this session.
        IsTemplateSubmitted = stepPackage.IsTemplateSubmitted
            || (stepPackage.Step.TemplateId is { } templateId && _submittedTemplateIds.Contains(templateId));

        // Only unsubmitted steps whose action type is WhatsAppApi, compared case-insensitively,
        // require a submit. Other action types never block Next.
        TemplateSubmitRequired = !IsTemplateSubmitted
            && string.Equals(stepPackage.Step.ActionType, "WhatsAppApi", StringComparison.OrdinalIgnoreCase);

        GoNextCommand.NotifyCanExecuteChanged();
        SubmitTemplateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Saves the filing form under the package's existing id. It fails with an error when the
    /// package is missing or the name is blank.
    /// </summary>
    private async Task<bool> SaveCurrentFilingAsync()
    {
        var package = GetCurrentPackage();
        if (package is null)
        {
            ErrorMessage = "Filing type was not found.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(FilingName))
        {
            ErrorMessage = "Filing type name is required.";
            return false;
        }

        // Code and sort order are taken from the loaded package, not the form. The month is sent
        // only for Yearly, and a blank description becomes null.
        var filingResult = await _orchestrator.SaveFilingTypeAsync(
            new UpsertFilingTypeLocalRequest
            {
                Id = package.FilingType.Id,
                Code = package.FilingType.Code,
                Name = FilingName.Trim(),
                Description = string.IsNullOrWhiteSpace(FilingDescription) ? null : FilingDescription.Trim(),
                DefaultPaymentFrequency = PaymentFrequency,
                DefaultMonth = string.Equals(PaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase) ? DefaultMonth : null,
                DefaultDayOfMonth = DayOfMonth,
                SortOrder = package.FilingType.SortOrder,
                IsActive = FilingIsActive
            });

        if (filingResult.IsFailure)
        {
            ErrorMessage = filingResult.Error.Message;
            return false;
        }

        // The package is reloaded, then both the package list and the form are updated, so the
        // user sees the stored values.
        var refreshed = await _orchestrator.LoadPackageAsync(package.FilingType.Id);
        if (refreshed is not null)
        {
            ReplacePackage(refreshed);
            LoadFilingIntoForm(refreshed);
        }

        return true;
    }

    /// <summary>
    /// Saves only the workflow's active flag. A package without a workflow succeeds with nothing to
    /// save.
    /// </summary>
    private async Task<bool> SaveCurrentWorkflowActiveAsync()
    {
        var package = GetCurrentPackage();
        if (package?.Workflow is null)
        {
            return true;
        }

        // The chosen value is captured before the reload, because LoadFilingIntoForm overwrites
        // WorkflowIsActive from the refreshed package. It is reapplied afterwards so that GoNext
        // branches on the user's choice.
        var desiredActive = WorkflowIsActive;
        var workflowResult = await _orchestrator.SetWorkflowActiveAsync(package.Workflow.Id, desiredActive);
        if (workflowResult.IsFailure)
        {
            ErrorMessage = workflowResult.Error.Message;
            return false;
        }

        var refreshed = await _orchestrator.LoadPackageAsync(package.FilingType.Id);
        if (refreshed is not null)
        {
            ReplacePackage(refreshed);
            LoadFilingIntoForm(refreshed);
            WorkflowIsActive = desiredActive;
        }

        return true;
    }

    /// <summary>
    /// Saves the current step's edits, then blocks if a required template is unsubmitted. The save
    /// happens first, so edits are kept even when the gate stops the move.
    /// </summary>
    private async Task<bool> SaveAndGateCurrentStepAsync()
    {
        var package = GetCurrentPackage();
        var step = package?.Steps.ElementAtOrDefault(_stepIndex);
        if (step is null)
        {
            ErrorMessage = "Step was not found.";
            return false;
        }

        var stepSave = await _orchestrator.SaveStepAsync(
            step.Step.Id,
            StepName,
            StepOffsetDays,
            StepIsActive,
            TemplateContent);

        if (stepSave.IsFailure)
        {
            ErrorMessage = stepSave.Error.Message;
            return false;
        }

        // The error text matches what the disabled Next button implies, for cases where GoNext
        // runs with the gate still closed.
        if (TemplateSubmitRequired && !IsTemplateSubmitted)
        {
            ErrorMessage = "Submit the template to WhatsApp before continuing.";
            return false;
        }

        // The package is refreshed so that going back to this step shows the stored values.
        if (package is not null)
        {
            var updated = await _orchestrator.LoadPackageAsync(package.FilingType.Id);
            if (updated is not null)
            {
                ReplacePackage(updated);
            }
        }

        return true;
    }

    /// <summary>
    /// Requires a code and a name. A blank workflow name is filled from the code, so " gst "
    /// becomes "CA GST Document Collection".
    /// </summary>
    private bool ValidateNewFiling()
    {
        if (string.IsNullOrWhiteSpace(NewFilingCode))
        {
            ErrorMessage = "Filing type code is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(NewFilingName))
        {
            ErrorMessage = "Filing type name is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(NewWorkflowName))
        {
            NewWorkflowName = $"CA {NewFilingCode.Trim().ToUpperInvariant()} Document Collection";
        }

        return true;
    }

    /// <summary>
    /// Seeds three default drafts, at offsets -7, -2 and 0, only when no drafts exist, so drafts
    /// added or edited earlier are kept.
    /// </summary>
    private void EnsureDefaultNewSteps()
    {
        if (_newSteps.Count > 0)
        {
            return;
        }

        var defaults = new[]
        {
            new CaSetupNewStepDraft
            {
                // The default bodies use double-brace placeholders such as {{CustomerName}},
                // {{Filing}} and {{DueDate}}.
                Name = "7 days before period",
                OffsetDays = -7,
                IsActive = true,
                TemplateContent = "Dear {{CustomerName}}, please share the invoices and books required for {{Filing}} by {{DueDate}}. Reply SUBMITTED when the documents have been sent."
            },
            new CaSetupNewStepDraft
            {
                Name = "2 days before period",
                OffsetDays = -2,
                IsActive = true,
                TemplateContent = "Dear {{CustomerName}}, reminder: {{Filing}} documents are due by {{DueDate}}. Reply SUBMITTED when the documents have been sent."
            },
            new CaSetupNewStepDraft
            {
                Name = "On period anchor",
                OffsetDays = 0,
                IsActive = true,
                TemplateContent = "Dear {{CustomerName}}, final reminder for {{Filing}} documents due {{DueDate}}. Reply SUBMITTED when the documents have been sent."
            }
        };

        // NewSteps is rebuilt from the private list, so both hold the same draft objects in the
        // same order.
        _newSteps.AddRange(defaults);
        NewSteps.Clear();
        foreach (var step in _newSteps)
        {
            NewSteps.Add(step);
        }
    }

    /// <summary>
    /// Loads a draft into the shared form. An out-of-range index leaves the form unchanged.
    /// </summary>
    private void LoadNewStepIntoForm(int index)
    {
        if (index < 0 || index >= _newSteps.Count)
        {
            return;
        }

        var step = _newSteps[index];
        StepName = step.Name;
        StepOffsetDays = step.OffsetDays;
        StepIsActive = step.IsActive;
        TemplateContent = step.TemplateContent;
        // The code is built from the trimmed, lowercased filing code and the 1-based index, so
        // code "GST" at index 0 gives "ca_gst_s1".
        TemplateCode = $"ca_{NewFilingCode.Trim().ToLowerInvariant()}_s{index + 1}";
        TemplateName = step.Name;
        TemplateApprovalStatus = "Draft";
        // A draft counts as submitted only if it was added, which gives it a template id, and that
        // id was submitted in this session. Every unsubmitted draft requires a submit, whatever
        // its action type.
        var submitted = _newStepTemplateIds.TryGetValue(index, out var tid) && _submittedTemplateIds.Contains(tid);
        IsTemplateSubmitted = submitted;
        TemplateSubmitRequired = !submitted;
        GoNextCommand.NotifyCanExecuteChanged();
        SubmitTemplateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Creates the filing type and an empty workflow. Steps are sent as an empty array, because
    /// each draft is added separately in the AddNewSteps phase.
    /// </summary>
    private async Task<bool> BeginNewFilingWorkflowAsync()
    {
        // The code is trimmed and uppercased, so " gst " is stored as "GST". The month is sent
        // only for a Yearly frequency.
        var result = await _orchestrator.BeginNewFilingAsync(new CreateCaFilingWorkflowRequest
        {
            Code = NewFilingCode.Trim().ToUpperInvariant(),
            Name = NewFilingName.Trim(),
            Description = string.IsNullOrWhiteSpace(NewFilingDescription) ? null : NewFilingDescription.Trim(),
            DefaultPaymentFrequency = NewPaymentFrequency,
            DefaultMonth = string.Equals(NewPaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase) ? NewDefaultMonth : null,
            DefaultDayOfMonth = NewDayOfMonth,
            IsActive = NewFilingIsActive,
            WorkflowName = NewWorkflowName.Trim(),
            WorkflowDescription = string.IsNullOrWhiteSpace(NewWorkflowDescription) ? null : NewWorkflowDescription.Trim(),
            WorkflowIsActive = NewWorkflowIsActive,
            Steps = Array.Empty<CaSetupNewStepDraft>()
        });

        if (result.IsFailure)
        {
            ErrorMessage = result.Error.Message;
            return false;
        }

        // A new workflow id invalidates any earlier bookkeeping, so the persisted indices and
        // template ids are cleared.
        _newWorkflowId = result.Value.WorkflowId;
        _newStepsPersisted.Clear();
        _newStepTemplateIds.Clear();
        return true;
    }

    /// <summary>
    /// Copies the form into its draft and adds the step to the workflow if it has not been added
    /// yet. It fails if a required template is still unsubmitted.
    /// </summary>
    private async Task<bool> PersistAndGateNewStepAsync()
    {
        if (!CaptureNewStepFromForm(requireSubmit: false))
        {
            return false;
        }

        if (_newWorkflowId is null)
        {
            ErrorMessage = "Workflow was not created.";
            return false;
        }

        // The same once-per-index guard as in SubmitTemplate, so a draft submitted earlier is not
        // added a second time here.
        if (!_newStepsPersisted.Contains(_newStepIndex))
        {
            var addResult = await _orchestrator.AddNewWorkflowStepAsync(_newWorkflowId.Value, _newSteps[_newStepIndex]);
            if (addResult.IsFailure)
            {
                ErrorMessage = addResult.Error.Message;
                return false;
            }

            _newStepsPersisted.Add(_newStepIndex);
            _newStepTemplateIds[_newStepIndex] = addResult.Value;
        }

        // The gate is checked after the add, so an unsubmitted step is still stored on the server
        // before Next is refused.
        if (TemplateSubmitRequired && !IsTemplateSubmitted)
        {
            ErrorMessage = "Submit the template to WhatsApp before continuing.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finalizes the custom workflow, then reloads the packages so the new filing appears in
    /// _packages. With no workflow id there is nothing to finalize, and it reports success.
    /// </summary>
    private async Task<bool> FinalizeNewWorkflowUploadAsync()
    {
        if (_newWorkflowId is null)
        {
            return true;
        }

        var finalize = await _orchestrator.FinalizeNewWorkflowAsync(_newWorkflowId.Value);
        if (finalize.IsFailure)
        {
            ErrorMessage = finalize.Error.Message;
            return false;
        }

        // After the reload, GoBack from the prompt reaches the last package in the refreshed list.
        _packages = await _orchestrator.LoadOotbPackagesAsync();
        return true;
    }

    /// <summary>
    /// Writes the form back into the current draft. It returns false and sets ErrorMessage when the
    /// body is blank, or, when requireSubmit is set, when a required submit is missing.
    /// </summary>
    private bool CaptureNewStepFromForm(bool requireSubmit = true)
    {
        // With no current draft, for example an empty draft list, there is nothing to capture and
        // it reports success.
        if (_newStepIndex < 0 || _newStepIndex >= _newSteps.Count)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(TemplateContent))
        {
            ErrorMessage = "Template body is required for each step.";
            return false;
        }

        // Every caller in this class passes false, so in practice only the blank-body check can
        // fail here.
        if (requireSubmit && TemplateSubmitRequired && !IsTemplateSubmitted)
        {
            ErrorMessage = "Submit the template to WhatsApp before continuing.";
            return false;
        }

        // The draft is changed in place, and since NewSteps holds the same object, the bound list
        // shows the edit.
        var step = _newSteps[_newStepIndex];
        step.Name = StepName.Trim();
        step.OffsetDays = StepOffsetDays;
        step.IsActive = StepIsActive;
        step.TemplateContent = TemplateContent.Trim();
        return true;
    }

    /// <summary>
    /// Refills the placeholder names with the names TemplateVariableBuilder supports for "CA".
    /// </summary>
    private void RefreshPlaceholderNames()
    {
        PlaceholderNames.Clear();
        foreach (var name in TemplateVariableBuilder.GetSupportedNames("CA"))
        {
            PlaceholderNames.Add(name);
        }
    }

    /// <summary>
    /// Rebuilds the progress caption from the phase and the current indices. It has to run after
    /// every phase or index change, because it is not bound to them.
    /// </summary>
    private void UpdateProgress()
    {
        // Indices are shown 1-based. For example, filing index 1 of 3 packages at step index 0 of
        // 4 steps gives "Filing 2 of 3 · Step 1 of 4". For new steps, Math.Max shows "of 1" even
        // when no drafts exist.
        ProgressText = CurrentPhase switch
        {
            CaSetupPhase.Intro => "Step 1 — Introduction",
            CaSetupPhase.FilingType => GetCurrentPackage() is { } pkg
                ? $"{pkg.FilingType.Code} · Filing {_filingIndex + 1} of {_packages.Count} — Filing type"
                : "Filing type",
            CaSetupPhase.Workflow => GetCurrentPackage() is { } wf
                ? $"{wf.FilingType.Code} · Filing {_filingIndex + 1} of {_packages.Count} — Workflow"
                : "Workflow",
            CaSetupPhase.WorkflowStep => GetCurrentPackage() is { } step
                ? $"{step.FilingType.Code} · Filing {_filingIndex + 1} of {_packages.Count} · Step {_stepIndex + 1} of {step.Steps.Count} — Template & WhatsApp"
                : "Workflow step",
            CaSetupPhase.AddNewPrompt => "Add a custom filing type?",
            CaSetupPhase.AddNewFiling => "New filing type & workflow",
            CaSetupPhase.AddNewSteps => $"New workflow · Step {_newStepIndex + 1} of {Math.Max(_newSteps.Count, 1)} — Template & WhatsApp",
            CaSetupPhase.DocumentsRoot => "Documents root folder",
            CaSetupPhase.Keywords => "Document-submitted keywords",
            CaSetupPhase.Complete => "Setup complete",
            _ => "CA Setup"
        };
    }
}
