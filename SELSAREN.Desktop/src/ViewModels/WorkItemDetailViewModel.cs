/*
 * Drives the form for creating or editing one work item, for either the default module or the "CA"
 * module, which shows a different set of fields. ApplyParameterAsync must run first: it reads the
 * module type and labels, fills the customer, workflow and filing-type lists, and then loads an
 * existing item or resets the form. In the "CA" module, choosing a filing type narrows the
 * workflow list, sets the title and can recompute the schedule. The first-reminder preview reads
 * workflow steps that are cached per workflow id. SaveAsync validates the form, builds an upsert
 * request and navigates back to the list on success.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Communication.Providers;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.Documents;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentValidation;

namespace SELSAREN.Desktop.ViewModels;

public partial class WorkItemDetailViewModel : ObservableObject
{
    private readonly IWorkItemService _workItemService;
    private readonly ICustomerService _customerService;
    private readonly IWorkflowCatalogService _workflowCatalogService;
    private readonly IFilingTypeCatalog _filingTypeCatalog;
    private readonly IWorkItemDocumentService _documentService;
    private readonly WhatsAppApiProvider _whatsAppApiProvider;
    private readonly IModuleUiVocabulary _vocabulary;
    private readonly INavigationService _navigationService;
    private readonly IValidator<WorkItemDetailViewModel> _validator;
    private readonly IExceptionManager _exceptionManager;
    /// <summary>
    /// Holds every active workflow for the module. Workflows is rebuilt from this list each time
    /// the filing-type filter is applied.
    /// </summary>
    private readonly List<WorkItemWorkflowOption> _allWorkflows = [];
    /// <summary>
    /// Caches each workflow's steps by workflow id as (sequence, offset days, active) tuples.
    /// TryGetFirstTriggerDate returns null until the selected workflow's entry has been filled.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<(int Sequence, int OffsetDays, bool IsActive)>> _workflowSteps = [];
    /// <summary>
    /// Replaced in ApplyParameterAsync. All the IsCaModule-derived flags read it, and because they
    /// are plain getters, changing it raises no notification on its own.
    /// </summary>
    private string _moduleType = "LIC";
    /// <summary>
    /// Set only while LoadAsync assigns a stored filing type. It stops OnSelectedFilingTypeChanged
    /// from overwriting the title, schedule and workflow that were just loaded.
    /// </summary>
    private bool _suppressFilingTypeSideEffects;

    public WorkItemDetailViewModel(
        IWorkItemService workItemService,
        ICustomerService customerService,
        IWorkflowCatalogService workflowCatalogService,
        IFilingTypeCatalog filingTypeCatalog,
        IWorkItemDocumentService documentService,
        WhatsAppApiProvider whatsAppApiProvider,
        IModuleUiVocabulary vocabulary,
        INavigationService navigationService,
        IValidator<WorkItemDetailViewModel> validator,
        IExceptionManager exceptionManager)
    {
        _workItemService = workItemService;
        _customerService = customerService;
        _workflowCatalogService = workflowCatalogService;
        _filingTypeCatalog = filingTypeCatalog;
        _documentService = documentService;
        _whatsAppApiProvider = whatsAppApiProvider;
        _vocabulary = vocabulary;
        _navigationService = navigationService;
        _validator = validator;
        _exceptionManager = exceptionManager;
    }

    [ObservableProperty]
    private string _pageTitle = "New work item";

    [ObservableProperty]
    private string _workItemSingular = "Work item";

    [ObservableProperty]
    private string _customerLabel = "Customer";

    [ObservableProperty]
    private string _referenceNumberLabel = "Reference number";

    [ObservableProperty]
    private string _titleLabel = "Title";

    [ObservableProperty]
    private string _amountLabel = "Amount";

    [ObservableProperty]
    private string _startDateLabel = "Next due date";

    [ObservableProperty]
    private string _endDateLabel = "Maturity / end date";

    [ObservableProperty]
    private string _paymentFrequencyLabel = "Payment frequency";

    [ObservableProperty]
    private string _policyStatusLabel = "Status";

    [ObservableProperty]
    private string _policyStartDateLabel = "Start date";

    [ObservableProperty]
    private string _agentReferenceLabel = "Agent reference";

    [ObservableProperty]
    private string _workflowLabel = "Reminder workflow";

    [ObservableProperty]
    private WorkItemCustomerOption? _selectedCustomer;

    [ObservableProperty]
    private string _referenceNumber = string.Empty;

    [ObservableProperty]
    private bool _isReferenceNumberReadOnly;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _amountText = string.Empty;

    /// <summary>
    /// Changing the due date moves the computed first-reminder date, so the three properties
    /// derived from it are notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirstTriggerDateText))]
    [NotifyPropertyChangedFor(nameof(CanTriggerImmediately))]
    [NotifyPropertyChangedFor(nameof(ShowFirstTriggerPreview))]
    private DateTime _nextDueDate = DateTime.Today;

    [ObservableProperty]
    private bool _hasEndDate;

    [ObservableProperty]
    private DateTime _endDate = DateTime.Today.AddYears(10);

    [ObservableProperty]
    private string _paymentFrequency = "Yearly";

    [ObservableProperty]
    private string _policyStatus = "Active";

    [ObservableProperty]
    private bool _hasPolicyStartDate;

    [ObservableProperty]
    private DateTime _policyStartDate = DateTime.Today;

    [ObservableProperty]
    private string _agentReference = string.Empty;

    [ObservableProperty]
    private int _dayOfMonth = DateTime.Today.Day;

    [ObservableProperty]
    private int _defaultMonth = DateTime.Today.Month;

    [ObservableProperty]
    private string _whatsAppGroupId = string.Empty;

    [ObservableProperty]
    private WorkItemAttachment? _selectedAttachment;

    /// <summary>
    /// A different workflow means different cached steps, so the preview and the trigger-now flag
    /// are re-evaluated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirstTriggerDateText))]
    [NotifyPropertyChangedFor(nameof(CanTriggerImmediately))]
    [NotifyPropertyChangedFor(nameof(ShowFirstTriggerPreview))]
    private WorkItemWorkflowOption? _selectedWorkflow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFirstTriggerPreview))]
    [NotifyPropertyChangedFor(nameof(CanTriggerImmediately))]
    private bool _isCreateMode = true;

    [ObservableProperty]
    private bool _triggerImmediately;

    [ObservableProperty]
    private WorkItemFilingTypeOption? _selectedFilingType;

    public ObservableCollection<WorkItemCustomerOption> Customers { get; } = [];

    public ObservableCollection<WorkItemWorkflowOption> Workflows { get; } = [];

    public ObservableCollection<WorkItemFilingTypeOption> FilingTypes { get; } = [];

    public ObservableCollection<WorkItemAttachment> Attachments { get; } = [];

    /// <summary>
    /// The module code is compared case-insensitively, so "ca" also selects the "CA" layout.
    /// </summary>
    public bool IsCaModule => string.Equals(_moduleType, "CA", StringComparison.OrdinalIgnoreCase);

    public bool ShowFilingTypePicker => IsCaModule;

    public bool IsScheduleReadOnly => IsCaModule;

    public bool IsScheduleEditable => !IsScheduleReadOnly;

    /// <summary>
    /// The month picker applies only to "CA" items on a yearly schedule, where the due month has to
    /// be chosen as well as the day.
    /// </summary>
    public bool ShowMonthPicker =>
        IsCaModule && string.Equals(PaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Month names come from formatting the first day of each month with the "MMMM" pattern, so
    /// they follow the current culture. Values run 1 to 12.
    /// </summary>
    public IReadOnlyList<MonthOption> MonthOptions { get; } =
        Enumerable.Range(1, 12)
            .Select(month => new MonthOption(month, new DateOnly(2026, month, 1).ToString("MMMM")))
            .ToList();

    public bool ShowTitleTextBox => !IsCaModule;

    /// <summary>
    /// Attachments.Count is not observed, so each method that changes the collection raises this
    /// property by hand.
    /// </summary>
    public bool ShowAttachments => IsCaModule && Attachments.Count > 0;

    [ObservableProperty]
    private string? _customerError;

    [ObservableProperty]
    private string? _filingTypeError;

    [ObservableProperty]
    private string? _referenceNumberError;

    [ObservableProperty]
    private string? _titleError;

    [ObservableProperty]
    private string? _amountError;

    [ObservableProperty]
    private string? _nextDueDateError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool ShowFirstTriggerPreview => IsCreateMode;

    /// <summary>
    /// Shows the placeholder dash when no workflow is selected or its steps are not cached yet.
    /// </summary>
    public string FirstTriggerDateText
    {
        get
        {
            DateOnly? first = TryGetFirstTriggerDate();
            return first is null
                ? "First reminder: —"
                : $"First reminder: {first:yyyy-MM-dd}";
        }
    }

    /// <summary>
    /// Trigger-now is offered only in create mode and only when the computed first reminder falls
    /// on today's date. For example, if the due date plus the workflow's step offsets resolves to
    /// today, this returns true.
    /// </summary>
    public bool CanTriggerImmediately
    {
        get
        {
            if (!IsCreateMode)
            {
                return false;
            }

            DateOnly? first = TryGetFirstTriggerDate();
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            return first == today;
        }
    }

    /// <summary>
    /// These four strings are the same canonical values that NormalizeFrequency returns, so values
    /// from the picker and from filing-type defaults map the same way in MapFrequency.
    /// </summary>
    public IReadOnlyList<string> PaymentFrequencyOptions { get; } =
        ["Monthly", "Quarterly", "Half Yearly", "Yearly"];

    public IReadOnlyList<string> PolicyStatusOptions { get; } = ["Active", "Inactive"];

    public bool ShowEndDate => !IsCaModule;

    public bool ShowPolicyStartDate => !IsCaModule;

    /// <summary>
    /// A Guid parameter opens that work item for editing, and any other value starts a new one. The
    /// steps run in order: the module type first, because ApplyVocabularyAsync and the visibility
    /// flags read it, then the lookups, because LoadAsync and ResetForm pick their selections from
    /// those lists.
    /// </summary>
    public async Task ApplyParameterAsync(object? parameter)
    {
        ErrorMessage = null;
        ClearFieldErrors();
        // A null module type from the vocabulary service falls back to "LIC".
        _moduleType = await _vocabulary.GetCurrentModuleTypeAsync() ?? "LIC";
        await ApplyVocabularyAsync();
        // The module-dependent visibility flags are computed properties, so the view is told about
        // each one after the module type changes.
        OnPropertyChanged(nameof(IsCaModule));
        OnPropertyChanged(nameof(ShowAttachments));
        OnPropertyChanged(nameof(ShowFilingTypePicker));
        OnPropertyChanged(nameof(ShowTitleTextBox));
        OnPropertyChanged(nameof(ShowEndDate));
        OnPropertyChanged(nameof(ShowPolicyStartDate));
        OnPropertyChanged(nameof(IsScheduleEditable));
        OnPropertyChanged(nameof(IsScheduleReadOnly));
        await LoadLookupsAsync();

        if (parameter is Guid workItemId)
        {
            // With the default label this gives "Edit work item". The reference number is locked
            // in edit mode, and trigger-now is switched off.
            PageTitle = "Edit " + WorkItemSingular.ToLowerInvariant();
            IsReferenceNumberReadOnly = true;
            IsCreateMode = false;
            TriggerImmediately = false;
            await LoadAsync(workItemId);
        }
        else
        {
            PageTitle = "New " + WorkItemSingular.ToLowerInvariant();
            IsReferenceNumberReadOnly = false;
            IsCreateMode = true;
            ResetForm();
        }
    }

    /// <summary>
    /// Each label is read from the current module's vocabulary by key, and the built-in English
    /// text is used when the key is missing.
    /// </summary>
    private async Task ApplyVocabularyAsync()
    {
        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels = await _vocabulary.GetCurrentVocabularyAsync();

        WorkItemSingular = GetLabel("WorkItemSingular", "Work item");
        CustomerLabel = GetLabel("CustomerName", "Customer");
        ReferenceNumberLabel = GetLabel("ReferenceNumber", "Reference number");
        // The same "Title" key is used in both modules; only the fallback text differs, with "CA"
        // items falling back to "Filing type".
        TitleLabel = IsCaModule
            ? GetLabel("Title", "Filing type")
            : GetLabel("Title", "Title");
        AmountLabel = GetLabel("Amount", "Amount");
        StartDateLabel = GetLabel("StartDate", "Next due date");
        EndDateLabel = GetLabel("EndDate", "Maturity / end date");
        PaymentFrequencyLabel = GetLabel("PaymentFrequency", "Payment frequency");
        PolicyStatusLabel = GetLabel("PolicyStatus", "Status");
        PolicyStartDateLabel = GetLabel("PolicyStartDate", "Start date");
        AgentReferenceLabel = GetLabel("AgentReference", "Agent reference");
        WorkflowLabel = GetLabel("WorkflowDefinition", "Reminder workflow");

        string GetLabel(string key, string fallback) =>
            labels.TryGetValue(key, out ModuleUiFieldVocabulary? definition) ? definition.Label : fallback;
    }

    /// <summary>
    /// Brings every field back to its create-mode default and selects the first customer and the
    /// first filing type.
    /// </summary>
    private void ResetForm()
    {
        SelectedCustomer = Customers.FirstOrDefault();
        ReferenceNumber = string.Empty;
        Title = string.Empty;
        AmountText = string.Empty;
        NextDueDate = DateTime.Today;
        HasEndDate = false;
        EndDate = DateTime.Today.AddYears(10);
        PaymentFrequency = "Yearly";
        DayOfMonth = DateTime.Today.Day;
        DefaultMonth = DateTime.Today.Month;
        // The due date is recomputed as a yearly anchor from today's day and month, using the
        // calculator's result in place of the plain Today value set above.
        NextDueDate = CalendarScheduleCalculator
            .ComputeNextAnchorFromToday(RecurrenceFrequency.Yearly, 1, DayOfMonth, DefaultMonth)
            .ToDateTime(TimeOnly.MinValue);
        PolicyStatus = "Active";
        HasPolicyStartDate = false;
        PolicyStartDate = DateTime.Today;
        AgentReference = string.Empty;
        WhatsAppGroupId = string.Empty;
        SelectedFilingType = FilingTypes.FirstOrDefault();
        // In the "CA" module this can overwrite the title, frequency, day, month and due date with
        // the first filing type's defaults, and it also refilters the workflows.
        ApplyFilingTypeSelection(SelectedFilingType);
        TriggerImmediately = false;
        Attachments.Clear();
        SelectedAttachment = null;
        // The attachments were cleared directly, so ShowAttachments has to be raised by hand.
        OnPropertyChanged(nameof(ShowAttachments));
    }

    private async Task LoadLookupsAsync()
    {
        Customers.Clear();
        const int customerPageSize = 500;
        IReadOnlyList<CustomerListItem> customers;
        // Every active customer is listed, a page of 500 (the most one search returns) at a time,
        // so an item's customer can be chosen and matched however many customers there are.
        do
        {
            customers = await _customerService.SearchAsync(null, CustomerStatus.Active, Customers.Count, customerPageSize);
            foreach (CustomerListItem customer in customers)
            {
                Customers.Add(new WorkItemCustomerOption
                {
                    Id = customer.Id,
                    Display = $"{customer.DisplayName} ({customer.MobileNumber})"
                });
            }
        }
        while (customers.Count == customerPageSize);

        // The workflow lists and the step cache are cleared together, so no cached steps survive
        // from a previous module or page visit.
        Workflows.Clear();
        _allWorkflows.Clear();
        _workflowSteps.Clear();
        string moduleType = await _vocabulary.GetCurrentModuleTypeAsync();
        IReadOnlyList<WorkflowDefinitionListItem> workflows = await _workflowCatalogService.ListAsync(moduleType);
        // Inactive definitions are skipped here. A stored item that points at one is added back
        // later by LoadAsync.
        foreach (WorkflowDefinitionListItem workflow in workflows.Where(item => item.IsActive))
        {
            WorkItemWorkflowOption option = new()
            {
                Id = workflow.Id,
                Display = workflow.IsDefault ? workflow.Name + " (default)" : workflow.Name,
                FilingTypeCode = workflow.FilingTypeCode,
                IsDefault = workflow.IsDefault
            };
            _allWorkflows.Add(option);

            // Steps for each listed workflow are fetched in sequence, one awaited call per
            // workflow, so the preview can compute without waiting later.
            await EnsureWorkflowStepsCachedAsync(workflow.Id);
        }

        FilingTypes.Clear();
        // Filing types are loaded only for the "CA" module. In other modules the list stays empty.
        if (string.Equals(moduleType, "CA", StringComparison.OrdinalIgnoreCase))
        {
            IReadOnlyList<FilingTypeCache> filingTypes = await _filingTypeCatalog.ListAsync("CA");
            foreach (FilingTypeCache filingType in filingTypes)
            {
                FilingTypes.Add(new WorkItemFilingTypeOption
                {
                    Code = filingType.Code,
                    Display = filingType.Name,
                    DefaultPaymentFrequency = filingType.DefaultPaymentFrequency,
                    DefaultDayOfMonth = filingType.DefaultDayOfMonth,
                    DefaultMonth = filingType.DefaultMonth
                });
            }
        }

        // Passing false rebuilds the workflow list and the default selection without changing the
        // schedule fields.
        ApplyFilingTypeSelection(SelectedFilingType, false);
    }

    /// <summary>
    /// A null id or an already cached id skips the fetch but still refreshes the preview
    /// properties. If the workflow is not found, nothing is cached and no notification is raised.
    /// </summary>
    private async Task EnsureWorkflowStepsCachedAsync(Guid? workflowId)
    {
        if (workflowId is null || _workflowSteps.ContainsKey(workflowId.Value))
        {
            OnPropertyChanged(nameof(FirstTriggerDateText));
            OnPropertyChanged(nameof(CanTriggerImmediately));
            return;
        }

        WorkflowDefinitionDetail? detail = await _workflowCatalogService.GetByIdAsync(workflowId.Value);
        if (detail is null)
        {
            return;
        }

        _workflowSteps[workflowId.Value] = detail.Steps
            .Select(step => (step.Sequence, step.OffsetDays, step.IsActive))
            .ToList();
        OnPropertyChanged(nameof(FirstTriggerDateText));
        OnPropertyChanged(nameof(CanTriggerImmediately));
        // Once the steps arrive, the first-reminder date may no longer be today, so any earlier
        // trigger-now choice is cleared.
        if (!CanTriggerImmediately)
        {
            TriggerImmediately = false;
        }
    }

    private DateOnly? TryGetFirstTriggerDate()
    {
        if (SelectedWorkflow is null
            || !_workflowSteps.TryGetValue(SelectedWorkflow.Id, out IReadOnlyList<(int Sequence, int OffsetDays, bool IsActive)>? steps))
        {
            return null;
        }

        // The due date's time part is dropped before the calculation, so only the calendar day
        // counts.
        return FirstReminderCalculator.Calculate(DateOnly.FromDateTime(NextDueDate.Date), steps);
    }

    /// <summary>
    /// When the item is not found, only an error message is set and the form keeps its current
    /// values.
    /// </summary>
    private async Task LoadAsync(Guid workItemId)
    {
        LicWorkItemDetail? detail = await _workItemService.GetByIdAsync(workItemId);
        if (detail is null)
        {
            ErrorMessage = "Work item not found.";
            return;
        }

        // Becomes null if the item's customer is not among the active customers that were loaded.
        SelectedCustomer = Customers.FirstOrDefault(option => option.Id == detail.CustomerId);
        ReferenceNumber = detail.ReferenceNumber;
        Title = detail.Title;
        // The amount is shown with two decimals, so 1500 becomes "1500.00". A missing amount
        // becomes empty text.
        AmountText = detail.Amount?.ToString("0.00") ?? string.Empty;
        NextDueDate = detail.NextDueDate.ToDateTime(TimeOnly.MinValue);
        HasEndDate = detail.EndDate is not null;
        // With no stored end date, HasEndDate is false and the picker shows a date ten years from
        // today as a placeholder.
        EndDate = (detail.EndDate ?? DateOnly.FromDateTime(DateTime.Today.AddYears(10))).ToDateTime(TimeOnly.MinValue);
        PaymentFrequency = detail.PaymentFrequency;
        PolicyStatus = detail.PolicyStatus;
        HasPolicyStartDate = detail.PolicyStartDate is not null;
        PolicyStartDate = (detail.PolicyStartDate ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        AgentReference = detail.AgentReference ?? string.Empty;
        // A missing day of month falls back to the due date's day. The month always comes from the
        // due date.
        DayOfMonth = detail.DayOfMonth ?? NextDueDate.Day;
        DefaultMonth = NextDueDate.Month;
        WhatsAppGroupId = detail.WhatsAppGroupId ?? string.Empty;
        Attachments.Clear();
        IReadOnlyList<WorkItemAttachment> attachments = await _documentService.ListAsync(detail.Id);
        foreach (WorkItemAttachment attachment in attachments)
        {
            Attachments.Add(attachment);
        }

        SelectedAttachment = null;
        OnPropertyChanged(nameof(ShowAttachments));
        // If the stored workflow is not among the current options, an entry marked "(inactive)" is
        // added to both lists so the item keeps showing its workflow.
        if (!Workflows.Any(option => option.Id == detail.WorkflowDefinitionId))
        {
            WorkItemWorkflowOption extra = new()
            {
                Id = detail.WorkflowDefinitionId,
                Display = detail.WorkflowName + " (inactive)",
                FilingTypeCode = detail.FilingTypeCode,
                IsDefault = false
            };
            _allWorkflows.Add(extra);
            Workflows.Add(extra);
        }

        // Falls back to the first workflow if the stored id still cannot be matched.
        SelectedWorkflow = Workflows.FirstOrDefault(option => option.Id == detail.WorkflowDefinitionId)
            ?? Workflows.FirstOrDefault();

        if (IsCaModule)
        {
            WorkItemFilingTypeOption? filingType = FilingTypes.FirstOrDefault(option =>
                string.Equals(option.Code, detail.FilingTypeCode, StringComparison.OrdinalIgnoreCase));

            // An unknown filing-type code gets a placeholder option labeled with the loaded title,
            // so the selection can still show it.
            if (filingType is null)
            {
                filingType = new WorkItemFilingTypeOption
                {
                    Code = detail.FilingTypeCode,
                    Display = Title
                };
                FilingTypes.Add(filingType);
            }

            _suppressFilingTypeSideEffects = true;
            SelectedFilingType = filingType;
            _suppressFilingTypeSideEffects = false;
        }
    }

    /// <summary>
    /// Validation failures are routed by property name to the matching field error. A failure on
    /// any other property name sets no message, but it still stops the save.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        ClearFieldErrors();
        ErrorMessage = null;
        FluentValidation.Results.ValidationResult validation = await _validator.ValidateAsync(this);
        if (!validation.IsValid)
        {
            foreach (FluentValidation.Results.ValidationFailure failure in validation.Errors)
            {
                switch (failure.PropertyName)
                {
                    case nameof(SelectedCustomer):
                        CustomerError = failure.ErrorMessage;
                        break;
                    case nameof(SelectedFilingType):
                        FilingTypeError = failure.ErrorMessage;
                        break;
                    case nameof(ReferenceNumber):
                        ReferenceNumberError = failure.ErrorMessage;
                        break;
                    case nameof(Title):
                        TitleError = failure.ErrorMessage;
                        break;
                    case nameof(AmountText):
                        AmountError = failure.ErrorMessage;
                        break;
                    case nameof(NextDueDate):
                        NextDueDateError = failure.ErrorMessage;
                        break;
                }
            }

            return;
        }

        decimal? amount = null;
        // The amount is parsed only outside the "CA" module. For "CA" items it is always sent as
        // null.
        if (!IsCaModule && !TryParseAmount(out amount))
        {
            AmountError = "Enter a valid premium amount.";
            return;
        }

        IsBusy = true;
        try
        {
            (RecurrenceFrequency frequency, int intervalMonths) = MapFrequency(PaymentFrequency);
            DateOnly due;
            // "CA" due dates are recomputed from today's date using the day, and the month when
            // the month picker applies, instead of being taken from the date field.
            if (IsCaModule)
            {
                due = CalendarScheduleCalculator.ComputeNextAnchorFromToday(
                    frequency,
                    intervalMonths,
                    DayOfMonth,
                    ShowMonthPicker ? DefaultMonth : null);
            }
            else
            {
                due = DateOnly.FromDateTime(NextDueDate.Date);
            }

            // SelectedCustomer is dereferenced with the null-forgiving operator. If it were null,
            // the resulting exception would reach the catch block below.
            Result<WorkItem> result = await _workItemService.UpsertLicAsync(new UpsertLicWorkItemRequest
            {
                ModuleType = _moduleType,
                CustomerId = SelectedCustomer!.Id,
                ReferenceNumber = ReferenceNumber,
                FilingTypeCode = SelectedFilingType?.Code,
                Title = IsCaModule ? SelectedFilingType?.Display ?? Title : Title,
                Amount = amount,
                NextDueDate = due,
                EndDate = !IsCaModule && HasEndDate ? DateOnly.FromDateTime(EndDate.Date) : null,
                PaymentFrequency = PaymentFrequency,
                PolicyStatus = WorkItemStatusLabelMapper.NormalizeLabel(PolicyStatus),
                PolicyStartDate = !IsCaModule && HasPolicyStartDate ? DateOnly.FromDateTime(PolicyStartDate.Date) : null,
                AgentReference = AgentReference,
                WorkflowDefinitionId = SelectedWorkflow?.Id,
                TriggerFirstStepImmediately = IsCreateMode && TriggerImmediately && CanTriggerImmediately,
                DayOfMonth = IsCaModule ? DayOfMonth : null,
                WhatsAppGroupId = WhatsAppGroupId
            });

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            _navigationService.NavigateTo<WorkItemsView>();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkItemDetail.Save");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _navigationService.NavigateTo<WorkItemsView>();
    }

    /// <summary>
    /// Blank text is valid and yields a null amount. Text that does not parse as a decimal, or a
    /// negative value, fails. Parsing uses the current culture's number format.
    /// </summary>
    private bool TryParseAmount(out decimal? amount)
    {
        amount = null;
        if (string.IsNullOrWhiteSpace(AmountText))
        {
            return true;
        }

        if (!decimal.TryParse(AmountText.Trim(), out decimal parsed) || parsed < 0)
        {
            return false;
        }

        amount = parsed;
        return true;
    }

    /// <summary>
    /// Spaces and hyphens are removed after upper-casing, so "semi-annual" becomes "SEMIANNUAL" and
    /// maps to "Half Yearly". Unrecognised input is returned trimmed but otherwise unchanged, and
    /// blank input becomes "Yearly".
    /// </summary>
    private static string NormalizeFrequency(string? paymentFrequency)
    {
        if (string.IsNullOrWhiteSpace(paymentFrequency))
        {
            return "Yearly";
        }

        string trimmed = paymentFrequency.Trim();
        return trimmed.ToUpperInvariant().Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal) switch
        {
            "MONTHLY" or "M" => "Monthly",
            "QUARTERLY" or "QLY" or "Q" => "Quarterly",
            "HALFYEARLY" or "SEMIANNUAL" or "HALFYEAR" or "SEMIANNUALLY" or "HY" => "Half Yearly",
            "ANNUALLY" or "YR" or "YEARLY" or "ANNUAL" or "Y" => "Yearly",
            _ => trimmed
        };
    }

    /// <summary>
    /// Monthly, quarterly and half-yearly are all monthly recurrences with an interval of 1, 3 or 6
    /// months. Everything else is yearly with an interval of 1.
    /// </summary>
    private static (RecurrenceFrequency Frequency, int IntervalMonths) MapFrequency(string value)
    {
        return NormalizeFrequency(value) switch
        {
            "Monthly" => (RecurrenceFrequency.Monthly, 1),
            "Quarterly" => (RecurrenceFrequency.Monthly, 3),
            "Half Yearly" => (RecurrenceFrequency.Monthly, 6),
            _ => (RecurrenceFrequency.Yearly, 1)
        };
    }

    /// <summary>
    /// Does nothing outside the "CA" module. The group subject prefers the reference number, then
    /// the title, then "CA filing".
    /// </summary>
    public async Task CreateWhatsAppGroupAsync()
    {
        if (!IsCaModule)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            string subject = string.IsNullOrWhiteSpace(ReferenceNumber)
                ? (string.IsNullOrWhiteSpace(Title) ? "CA filing" : Title.Trim())
                : ReferenceNumber.Trim();

            string? customerMobile = ExtractMobileFromCustomerDisplay(SelectedCustomer?.Display);
            // The customer's digits are passed as the only participant when any were found.
            // Otherwise no participant list is sent.
            string? groupId = await _whatsAppApiProvider.CreateGroupAsync(
                subject,
                string.IsNullOrWhiteSpace(customerMobile) ? null : new[] { customerMobile });
            WhatsAppGroupId = groupId;
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkItemDetail.CreateWhatsAppGroup");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RemoveSelectedAttachmentAsync()
    {
        if (SelectedAttachment is null)
        {
            return;
        }

        ErrorMessage = null;
        try
        {
            // The id is captured before the await, so the removal from the list does not depend on
            // the selection staying the same.
            Guid attachmentId = SelectedAttachment.Id;
            await _documentService.RemoveAsync(attachmentId);
            WorkItemAttachment? existing = Attachments.FirstOrDefault(item => item.Id == attachmentId);
            if (existing is not null)
            {
                Attachments.Remove(existing);
            }

            SelectedAttachment = null;
            OnPropertyChanged(nameof(ShowAttachments));
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "WorkItemDetail.RemoveAttachment");
        }
    }

    /// <summary>
    /// Digits are taken from the last parenthesised part of the display text, so "Name (+1
    /// 555-0100)" yields "15550100". Text without a matching pair of parentheses yields all of its
    /// digits.
    /// </summary>
    private static string ExtractMobileFromCustomerDisplay(string? display)
    {
        if (string.IsNullOrWhiteSpace(display))
        {
            return string.Empty;
        }

        int openIndex = display.LastIndexOf('(');
        int closeIndex = display.LastIndexOf(')');
        if (openIndex >= 0 && closeIndex > openIndex)
        {
            string number = display[(openIndex + 1)..closeIndex];
            return new string(number.Where(char.IsDigit).ToArray());
        }

        return new string(display.Where(char.IsDigit).ToArray());
    }

    private void ClearFieldErrors()
    {
        CustomerError = null;
        FilingTypeError = null;
        ReferenceNumberError = null;
        TitleError = null;
        AmountError = null;
        NextDueDateError = null;
    }

    /// <summary>
    /// Outside "CA", or with no filing type, every workflow is listed. Otherwise only workflows
    /// with the same filing-type code, compared case-insensitively, or with no code at all are
    /// listed. The default workflow is then selected, or the first one if there is no default.
    /// </summary>
    private void ApplyFilingTypeSelection(WorkItemFilingTypeOption? filingType, bool applyMasterSchedule = true)
    {
        Workflows.Clear();
        foreach (WorkItemWorkflowOption option in _allWorkflows.Where(option =>
                     filingType is null
                     || !IsCaModule
                     || string.Equals(option.FilingTypeCode, filingType.Code, StringComparison.OrdinalIgnoreCase)
                     || string.IsNullOrWhiteSpace(option.FilingTypeCode)))
        {
            Workflows.Add(option);
        }

        if (filingType is not null && IsCaModule)
        {
            Title = filingType.Display;
            if (applyMasterSchedule)
            {
                ApplyMasterSchedule(filingType);
            }
        }

        SelectedWorkflow = Workflows.FirstOrDefault(option => option.IsDefault) ?? Workflows.FirstOrDefault();
    }

    /// <summary>
    /// Copies the filing type's defaults that are present: its frequency normalized, its day
    /// clamped to 1–31, and its month. It then recomputes the due date from today.
    /// </summary>
    private void ApplyMasterSchedule(WorkItemFilingTypeOption filingType)
    {
        if (!string.IsNullOrWhiteSpace(filingType.DefaultPaymentFrequency))
        {
            PaymentFrequency = NormalizeFrequency(filingType.DefaultPaymentFrequency);
        }

        if (filingType.DefaultDayOfMonth is { } day)
        {
            DayOfMonth = Math.Clamp(day, 1, 31);
        }

        if (filingType.DefaultMonth is { } month)
        {
            DefaultMonth = month;
        }

        // Raised here so the month-picker flag reflects the frequency before it is read on the
        // next line.
        OnPropertyChanged(nameof(ShowMonthPicker));

        (RecurrenceFrequency frequency, int intervalMonths) = MapFrequency(PaymentFrequency);
        // When the month picker is hidden, the filing type's own month, which may be null, is
        // passed instead of the form's month.
        int? defaultMonth = ShowMonthPicker ? DefaultMonth : filingType.DefaultMonth;
        NextDueDate = CalendarScheduleCalculator.ComputeNextAnchorFromToday(
                frequency,
                intervalMonths,
                DayOfMonth,
                defaultMonth)
            .ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// A new due date can move the first reminder away from today, so trigger-now is switched off
    /// when it no longer applies.
    /// </summary>
    partial void OnNextDueDateChanged(DateTime value)
    {
        if (!CanTriggerImmediately)
        {
            TriggerImmediately = false;
        }
    }

    partial void OnPaymentFrequencyChanged(string value)
    {
        OnPropertyChanged(nameof(ShowMonthPicker));
    }

    partial void OnSelectedWorkflowChanged(WorkItemWorkflowOption? value)
    {
        if (!CanTriggerImmediately)
        {
            TriggerImmediately = false;
        }

        // The step fetch is started without being awaited. When the steps arrive,
        // EnsureWorkflowStepsCachedAsync refreshes the preview itself.
        _ = EnsureWorkflowStepsCachedAsync(value?.Id);
    }

    partial void OnSelectedFilingTypeChanged(WorkItemFilingTypeOption? value)
    {
        // Skipped while LoadAsync is restoring a stored filing type, so the loaded values are
        // kept.
        if (_suppressFilingTypeSideEffects)
        {
            return;
        }

        ApplyFilingTypeSelection(value, true);
    }
}
