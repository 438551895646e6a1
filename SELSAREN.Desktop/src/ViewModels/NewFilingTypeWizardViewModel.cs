/*
 * Drives a three-phase wizard that creates a filing type with its reminder workflow, then walks
 * through each reminder step so its message template can be saved and submitted before the
 * workflow is finalized. GoNextAsync moves the wizard forward: the Filing phase validates the form
 * and creates the filing and an empty workflow through the orchestrator, the Steps phase saves
 * each step draft and requires its template to be submitted, and the last step finalizes the
 * workflow. The private fields hold the new workflow id and the per-step drafts, which steps are
 * already saved and which templates are already submitted. Moving back between steps reuses those
 * records so nothing is saved or submitted twice. Initialize must be called before each run,
 * because it clears that state.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Results;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class NewFilingTypeWizardViewModel : ObservableObject
{
    private readonly ICaSetupOrchestrator orchestrator;
    private readonly INavigationService navigationService;
    private readonly IExceptionManager exceptionManager;

    /// <summary>
    /// Id of the workflow created in the Filing phase; it stays null until BeginFilingWorkflowAsync
    /// succeeds, and the step and finalize calls check it first.
    /// </summary>
    private Guid? _newWorkflowId;
    /// <summary>
    /// Zero-based position in _newSteps of the step shown in the form.
    /// </summary>
    private int _newStepIndex;
    /// <summary>
    /// Step drafts the form edits; CaptureStepFromForm writes form values back into the draft at
    /// _newStepIndex.
    /// </summary>
    private readonly List<CaSetupNewStepDraft> _newSteps = new();
    /// <summary>
    /// Indexes of steps already added to the workflow, so each step is sent to
    /// AddNewWorkflowStepAsync once even if the user revisits it or submits and then continues.
    /// </summary>
    private readonly HashSet<int> _newStepsPersisted = new();
    /// <summary>
    /// Maps a step index to the template id returned when that step was added; submission and the
    /// submitted check look the id up here.
    /// </summary>
    private readonly Dictionary<int, Guid> _newStepTemplateIds = new();
    /// <summary>
    /// Template ids whose submission completed with an outcome other than Cancelled;
    /// LoadStepIntoForm uses it to restore the submitted state when the user returns to a step.
    /// </summary>
    private readonly HashSet<Guid> _submittedTemplateIds = new();

    /// <summary>
    /// Changing the phase refreshes the three Is*Step flags, the month picker flag and the enabled
    /// state of all four phase-dependent commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilingStep))]
    [NotifyPropertyChangedFor(nameof(IsStepsStep))]
    [NotifyPropertyChangedFor(nameof(IsCompleteStep))]
    [NotifyPropertyChangedFor(nameof(ShowMonthPicker))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private NewFilingTypeWizardPhase _currentPhase = NewFilingTypeWizardPhase.Filing;

    [ObservableProperty]
    private string _progressText = "Step 1 — Filing type & workflow";

    [ObservableProperty]
    private string _filingCode = string.Empty;

    [ObservableProperty]
    private string _filingName = string.Empty;

    [ObservableProperty]
    private string _filingDescription = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMonthPicker))]
    private string _paymentFrequency = "Monthly";

    [ObservableProperty]
    private int _defaultMonth = DateTime.Today.Month;

    [ObservableProperty]
    private int _dayOfMonth = DateTime.Today.Day;

    [ObservableProperty]
    private bool _filingIsActive = true;

    [ObservableProperty]
    private string _workflowName = string.Empty;

    [ObservableProperty]
    private string _workflowDescription = string.Empty;

    [ObservableProperty]
    private bool _workflowIsActive = true;

    [ObservableProperty]
    private string _stepName = string.Empty;

    [ObservableProperty]
    private int _stepOffsetDays;

    [ObservableProperty]
    private bool _stepIsActive = true;

    [ObservableProperty]
    private string _templateCode = string.Empty;

    [ObservableProperty]
    private string _templateName = string.Empty;

    [ObservableProperty]
    private string _templateContent = string.Empty;

    [ObservableProperty]
    private string _templateApprovalStatus = "Draft";

    /// <summary>
    /// Together with IsTemplateSubmitted this gates GoNext in the Steps phase: moving on is allowed
    /// when submission is not required or has already happened.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _templateSubmitRequired = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _isTemplateSubmitted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// Set around every awaited operation so the four commands disable themselves until the call
    /// finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitTemplateCommand))]
    private bool _isBusy;

    public NewFilingTypeWizardViewModel(
        ICaSetupOrchestrator orchestrator,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        this.orchestrator = orchestrator;
        this.navigationService = navigationService;
        this.exceptionManager = exceptionManager;
        // Only the three frequencies listed here are offered; ShowMonthPicker and
        // BeginFilingWorkflowAsync treat only "Yearly" specially.
        FrequencyOptions = new[] { "Monthly", "Quarterly", "Yearly" };
        // The year only serves to build a valid date, since only the month name is formatted; with
        // an English culture, month 3 gives "March".
        MonthOptions = Enumerable.Range(1, 12)
            .Select(month => new MonthOption(month, new DateOnly(2026, month, 1).ToString("MMMM", CultureInfo.CurrentCulture)))
            .ToList();
        PlaceholderNames = new ObservableCollection<string>();
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsFilingStep => CurrentPhase == NewFilingTypeWizardPhase.Filing;

    public bool IsStepsStep => CurrentPhase == NewFilingTypeWizardPhase.Steps;

    public bool IsCompleteStep => CurrentPhase == NewFilingTypeWizardPhase.Complete;

    public bool ShowMonthPicker => string.Equals(PaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<string> FrequencyOptions { get; }

    public IReadOnlyList<MonthOption> MonthOptions { get; }

    public ObservableCollection<string> PlaceholderNames { get; }

    /// <summary>
    /// Step and template form fields are not reset here; LoadStepIntoForm overwrites them when the
    /// Steps phase is entered.
    /// </summary>
    public void Initialize()
    {
        // Clearing the draft list makes EnsureDefaultSteps seed the three default reminders again
        // on the next run.
        _newWorkflowId = null;
        _newStepIndex = 0;
        _newSteps.Clear();
        _newStepsPersisted.Clear();
        _newStepTemplateIds.Clear();
        _submittedTemplateIds.Clear();

        FilingCode = string.Empty;
        FilingName = string.Empty;
        FilingDescription = string.Empty;
        PaymentFrequency = "Monthly";
        DefaultMonth = DateTime.Today.Month;
        DayOfMonth = DateTime.Today.Day;
        FilingIsActive = true;
        WorkflowName = string.Empty;
        WorkflowDescription = string.Empty;
        WorkflowIsActive = true;
        ErrorMessage = null;
        StatusMessage = null;
        CurrentPhase = NewFilingTypeWizardPhase.Filing;

        RefreshPlaceholderNames();
        UpdateProgress();
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task GoNextAsync()
    {
        // Messages are cleared first so an earlier error does not linger after a successful step.
        ErrorMessage = null;
        StatusMessage = null;
        IsBusy = true;

        try
        {
            switch (CurrentPhase)
            {
                // A validation or server failure returns early, which leaves the phase unchanged
                // while the finally block still clears IsBusy.
                case NewFilingTypeWizardPhase.Filing:
                    if (!ValidateFiling())
                    {
                        return;
                    }

                    // Default drafts are seeded before the filing call so the Steps phase always
                    // has at least one draft to load.
                    EnsureDefaultSteps();
                    if (!await BeginFilingWorkflowAsync())
                    {
                        return;
                    }

                    // The index is reset before loading so the form always opens on the first
                    // reminder.
                    CurrentPhase = NewFilingTypeWizardPhase.Steps;
                    _newStepIndex = 0;
                    LoadStepIntoForm(0);
                    break;

                case NewFilingTypeWizardPhase.Steps:
                    // Saves the current step if needed and refuses to advance until its template
                    // is submitted, unless submission is not required.
                    if (!await PersistAndGateStepAsync())
                    {
                        return;
                    }

                    // With 3 drafts, indexes 0 and 1 load the next step, and index 2 finalizes the
                    // workflow and completes the wizard.
                    if (_newStepIndex + 1 < _newSteps.Count)
                    {
                        _newStepIndex++;
                        LoadStepIntoForm(_newStepIndex);
                    }
                    else
                    {
                        if (!await FinalizeUploadAsync())
                        {
                            return;
                        }

                        CurrentPhase = NewFilingTypeWizardPhase.Complete;
                        StatusMessage = "Filing type and workflow created.";
                    }

                    break;
            }

            // Skipped on early returns, so the progress text keeps describing the step still on
            // screen.
            UpdateProgress();
        }
        catch (Exception ex)
        {
            // The exception manager turns the exception into the message shown to the user; the
            // context string tags where it came from.
            ErrorMessage = exceptionManager.Handle(ex, "NewFilingTypeWizard.GoNext");
        }
        finally
        {
            IsBusy = false;
            // Refreshes command availability after the phase, step index and submission flags may
            // all have changed.
            GoNextCommand.NotifyCanExecuteChanged();
            GoBackCommand.NotifyCanExecuteChanged();
            FinishCommand.NotifyCanExecuteChanged();
            SubmitTemplateCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // Inside the Steps phase, Back only moves between reminder steps; the current form is
        // saved without any submit check so edits are kept.
        if (CurrentPhase == NewFilingTypeWizardPhase.Steps && _newStepIndex > 0)
        {
            CaptureStepFromForm(requireSubmit: false);
            _newStepIndex--;
            LoadStepIntoForm(_newStepIndex);
            UpdateProgress();
            return;
        }

        // On the first reminder the filing already exists on the server, so Back does not return
        // to the Filing phase and only shows a hint.
        if (CurrentPhase == NewFilingTypeWizardPhase.Steps)
        {
            StatusMessage = "Filing type already created. Finish the reminder steps, or cancel.";
            return;
        }

        // Reached only from the Filing phase, where nothing has been created yet.
        navigationService.NavigateTo<HomeView>();
    }

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private void Finish()
    {
        navigationService.NavigateTo<HomeView>();
    }

    /// <summary>
    /// Has no CanExecute, so it stays available even while a call is in progress.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        navigationService.NavigateTo<HomeView>();
    }

    [RelayCommand(CanExecute = nameof(CanSubmitTemplate))]
    private async Task SubmitTemplateAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        IsBusy = true;

        try
        {
            // Captures the form first so the saved draft matches the template being submitted; a
            // blank body stops here.
            if (!CaptureStepFromForm(requireSubmit: false))
            {
                return;
            }

            if (_newWorkflowId is null)
            {
                ErrorMessage = "Create the filing type before submitting templates.";
                return;
            }

            // Same persist-once logic as PersistAndGateStepAsync, so a step can be submitted
            // before Next is pressed and is still added only once.
            if (!_newStepsPersisted.Contains(_newStepIndex))
            {
                var stepResult = await orchestrator.AddNewWorkflowStepAsync(
                    _newWorkflowId.Value,
                    _newSteps[_newStepIndex]);
                if (stepResult.IsFailure)
                {
                    ErrorMessage = stepResult.Error.Message;
                    return;
                }

                _newStepsPersisted.Add(_newStepIndex);
                _newStepTemplateIds[_newStepIndex] = stepResult.Value;
            }

            var templateId = _newStepTemplateIds[_newStepIndex];
            var submitResult = await orchestrator.SubmitStepTemplateAsync(
                templateId,
                TemplateCode,
                TemplateName,
                TemplateContent);

            // A success with no value is also treated as an error, so the outcome checks below
            // never see null.
            if (submitResult.IsFailure || submitResult.Value is null)
            {
                ErrorMessage = submitResult.IsFailure
                    ? submitResult.Error.Message
                    : "Template submit returned no result.";
                return;
            }

            // A cancelled submission leaves the submitted flags unchanged, so GoNext stays blocked
            // and the user can submit again.
            if (submitResult.Value.Outcome == TemplateSubmitOutcome.Cancelled)
            {
                StatusMessage = submitResult.Value.Message;
                return;
            }

            // Any other outcome counts as submitted: the gate on GoNext is released and the
            // outcome name is shown as the approval status.
            IsTemplateSubmitted = true;
            TemplateSubmitRequired = false;
            TemplateApprovalStatus = submitResult.Value.Outcome.ToString();
            StatusMessage = submitResult.Value.Message;
            _submittedTemplateIds.Add(templateId);
        }
        catch (Exception ex)
        {
            ErrorMessage = exceptionManager.Handle(ex, "NewFilingTypeWizard.SubmitTemplate");
        }
        finally
        {
            IsBusy = false;
            GoNextCommand.NotifyCanExecuteChanged();
            SubmitTemplateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// In the Filing phase only IsBusy matters; in the Steps phase the current template must be
    /// submitted or not required; Complete disables it.
    /// </summary>
    private bool CanGoNext()
    {
        return !IsBusy
            && CurrentPhase != NewFilingTypeWizardPhase.Complete
            && (CurrentPhase != NewFilingTypeWizardPhase.Steps
                || !TemplateSubmitRequired
                || IsTemplateSubmitted);
    }

    private bool CanGoBack()
    {
        return !IsBusy && CurrentPhase != NewFilingTypeWizardPhase.Complete;
    }

    private bool CanFinish()
    {
        return !IsBusy && CurrentPhase == NewFilingTypeWizardPhase.Complete;
    }

    /// <summary>
    /// Requires a non-blank body because CaptureStepFromForm would reject the submission anyway.
    /// </summary>
    private bool CanSubmitTemplate()
    {
        return !IsBusy
            && CurrentPhase == NewFilingTypeWizardPhase.Steps
            && !string.IsNullOrWhiteSpace(TemplateContent);
    }

    private bool ValidateFiling()
    {
        if (string.IsNullOrWhiteSpace(FilingCode))
        {
            ErrorMessage = "Filing type code is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(FilingName))
        {
            ErrorMessage = "Filing type name is required.";
            return false;
        }

        // A blank workflow name is derived from the code; for example, a code of " gst " becomes
        // "CA GST Document Collection".
        if (string.IsNullOrWhiteSpace(WorkflowName))
        {
            WorkflowName = $"CA {FilingCode.Trim().ToUpperInvariant()} Document Collection";
        }

        return true;
    }

    private void EnsureDefaultSteps()
    {
        if (_newSteps.Count > 0)
        {
            return;
        }

        // Each offset is in days relative to the period anchor, so the three defaults fire 7 days
        // before, 2 days before and on the anchor date.
        _newSteps.AddRange(new[]
        {
            new CaSetupNewStepDraft
            {
                Name = "7 days before period",
                OffsetDays = -7,
                IsActive = true,
                TemplateContent =
                    "Dear {{CustomerName}}, please share the invoices and books required for {{Filing}} by {{DueDate}}. Reply SUBMITTED when the documents have been sent.",
            },
            new CaSetupNewStepDraft
            {
                Name = "2 days before period",
                OffsetDays = -2,
                IsActive = true,
                TemplateContent =
                    "Dear {{CustomerName}}, reminder: {{Filing}} documents are due by {{DueDate}}. Reply SUBMITTED when the documents have been sent.",
            },
            new CaSetupNewStepDraft
            {
                Name = "On period anchor",
                OffsetDays = 0,
                IsActive = true,
                TemplateContent =
                    "Dear {{CustomerName}}, final reminder for {{Filing}} documents due {{DueDate}}. Reply SUBMITTED when the documents have been sent.",
            },
        });
    }

    /// <summary>
    /// Creates the filing type and its workflow with no steps; steps are added one at a time from
    /// the Steps phase.
    /// </summary>
    private async Task<bool> BeginFilingWorkflowAsync()
    {
        var request = new CreateCaFilingWorkflowRequest
        {
            Code = FilingCode.Trim().ToUpperInvariant(),
            Name = FilingName.Trim(),
            Description = string.IsNullOrWhiteSpace(FilingDescription) ? null : FilingDescription.Trim(),
            DefaultPaymentFrequency = PaymentFrequency,
            DefaultMonth = string.Equals(PaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase)
                ? DefaultMonth
                : null,
            DefaultDayOfMonth = DayOfMonth,
            IsActive = FilingIsActive,
            WorkflowName = WorkflowName.Trim(),
            WorkflowDescription = string.IsNullOrWhiteSpace(WorkflowDescription) ? null : WorkflowDescription.Trim(),
            WorkflowIsActive = WorkflowIsActive,
            Steps = Array.Empty<CaSetupNewStepDraft>(),
        };

        var result = await orchestrator.BeginNewFilingAsync(request);
        if (result.IsFailure)
        {
            ErrorMessage = result.Error.Message;
            return false;
        }

        // The second tuple element is taken as the new workflow id; the saved and template-id
        // records are cleared because they belong to the new workflow.
        _newWorkflowId = result.Value.Item2;
        _newStepsPersisted.Clear();
        _newStepTemplateIds.Clear();
        return true;
    }

    /// <summary>
    /// Returns false and sets ErrorMessage on any failure so GoNextAsync stays on the current step.
    /// </summary>
    private async Task<bool> PersistAndGateStepAsync()
    {
        if (!CaptureStepFromForm(requireSubmit: false))
        {
            return false;
        }

        if (_newWorkflowId is null)
        {
            ErrorMessage = "Workflow was not created.";
            return false;
        }

        if (!_newStepsPersisted.Contains(_newStepIndex))
        {
            var stepResult = await orchestrator.AddNewWorkflowStepAsync(_newWorkflowId.Value, _newSteps[_newStepIndex]);
            if (stepResult.IsFailure)
            {
                ErrorMessage = stepResult.Error.Message;
                return false;
            }

            _newStepsPersisted.Add(_newStepIndex);
            _newStepTemplateIds[_newStepIndex] = stepResult.Value;
        }

        // The step is saved before this check, so a blocked Next still leaves the step stored on
        // the server.
        if (TemplateSubmitRequired && !IsTemplateSubmitted)
        {
            ErrorMessage = "Submit the template to WhatsApp before continuing.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing workflow id returns true, which treats finalizing as having nothing to do.
    /// </summary>
    private async Task<bool> FinalizeUploadAsync()
    {
        if (_newWorkflowId is null)
        {
            return true;
        }

        var final = await orchestrator.FinalizeNewWorkflowAsync(_newWorkflowId.Value);
        if (final.IsFailure)
        {
            ErrorMessage = final.Error.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Indexes outside the draft list are ignored, leaving the form unchanged.
    /// </summary>
    private void LoadStepIntoForm(int index)
    {
        if (index < 0 || index >= _newSteps.Count)
        {
            return;
        }

        var draft = _newSteps[index];
        StepName = draft.Name;
        StepOffsetDays = draft.OffsetDays;
        StepIsActive = draft.IsActive;
        TemplateContent = draft.TemplateContent;
        // The template code is built from the filing code and the one-based step number; code
        // "GST" at index 0 gives "ca_gst_s1".
        TemplateCode = $"ca_{FilingCode.Trim().ToLowerInvariant()}_s{index + 1}";
        TemplateName = draft.Name;
        TemplateApprovalStatus = "Draft";

        // A step counts as submitted only if it was saved and its template id was recorded by a
        // completed submission; a fresh step starts as required and not submitted.
        var alreadySubmitted = _newStepTemplateIds.TryGetValue(index, out var templateId)
            && _submittedTemplateIds.Contains(templateId);
        IsTemplateSubmitted = alreadySubmitted;
        TemplateSubmitRequired = !alreadySubmitted;
        // Raised explicitly because TemplateContent changes here do not notify the commands by
        // themselves.
        GoNextCommand.NotifyCanExecuteChanged();
        SubmitTemplateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns true without capturing when the index is outside the drafts; otherwise a blank body
    /// fails, and with requireSubmit true an unsubmitted required template fails too.
    /// </summary>
    private bool CaptureStepFromForm(bool requireSubmit = true)
    {
        if (_newStepIndex < 0 || _newStepIndex >= _newSteps.Count)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(TemplateContent))
        {
            ErrorMessage = "Template body is required for each step.";
            return false;
        }

        if (requireSubmit && TemplateSubmitRequired && !IsTemplateSubmitted)
        {
            ErrorMessage = "Submit the template to WhatsApp before continuing.";
            return false;
        }

        // Drafts are changed in place, so the edits are in the list when the step is persisted or
        // revisited.
        var step = _newSteps[_newStepIndex];
        step.Name = StepName.Trim();
        step.OffsetDays = StepOffsetDays;
        step.IsActive = StepIsActive;
        step.TemplateContent = TemplateContent.Trim();
        return true;
    }

    private void RefreshPlaceholderNames()
    {
        PlaceholderNames.Clear();
        // Lists the placeholder names supported for the "CA" context, for showing in the template
        // editor.
        foreach (var name in TemplateVariableBuilder.GetSupportedNames("CA"))
        {
            PlaceholderNames.Add(name);
        }
    }

    private void UpdateProgress()
    {
        // Math.Max keeps the total at least 1, so an empty list shows "1 of 1"; index 1 of 3
        // drafts shows "Reminder 2 of 3".
        ProgressText = CurrentPhase switch
        {
            NewFilingTypeWizardPhase.Filing => "Step 1 — Filing type & workflow",
            NewFilingTypeWizardPhase.Steps
                => $"Step 2 — Reminder {_newStepIndex + 1} of {Math.Max(_newSteps.Count, 1)} (template & WhatsApp)",
            NewFilingTypeWizardPhase.Complete => "Done — filing type created",
            _ => "New filing type",
        };
    }

    /// <summary>
    /// Raises the ShowMonthPicker change whenever the frequency changes, so the month picker shows
    /// only when "Yearly" is selected.
    /// </summary>
    partial void OnPaymentFrequencyChanged(string value)
    {
        OnPropertyChanged(nameof(ShowMonthPicker));
    }
}
