/*
 * Backs the home screen by loading the signed-in user, license and heartbeat status,
 * module-specific labels and the saved messaging mode in InitializeAsync, then filling the
 * summary, monthly cost and upcoming/attention panels in that order. Which summary and trigger
 * text appear depends on IsWorkflowMode, which holds only when a module type is present and the
 * saved mode is Workflow, so both inputs must be set before LoadSnapshotAsync and
 * LoadUpcomingAndAttentionAsync run. Switching modes persists the choice through the onboarding
 * service and then reloads the two mode-dependent panels. Errors during loading or mode switching
 * are passed to the exception manager and surface through ErrorMessage, while the other commands
 * only navigate to views.
 */
using System.Collections.ObjectModel;
using System.Threading;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Desktop.Services.Ops;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.DTOs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// The session service's Current object is shared state: it is read for the module type and
    /// overwritten with display name and email after a successful user load.
    /// </summary>
    private readonly ISessionService _sessionService;
    private readonly ILocalDeviceStateStore _deviceStateStore;
    private readonly ILicensingService _licensingService;
    private readonly IAdHocSendService _adHocSendService;
    private readonly IOneTimeSendWatchSettingsService _watchSettingsService;
    private readonly IWhatsAppApiOnboardingService _onboardingService;
    private readonly IWorkItemService _workItemService;
    private readonly IWorkflowCatalogService _workflowCatalogService;
    private readonly IMessageStatsService _messageStatsService;
    private readonly PlatformApiClient _platformApiClient;
    private readonly IUpcomingReminderQuery _upcomingReminderQuery;
    private readonly IOpsHealthService _opsHealthService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    [ObservableProperty]
    private string _welcomeText = "Welcome";

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// IsAdHocMode, IsWorkflowMode and PitchText are computed from this field and
    /// CanUseWorkflowMode, so changing either one must raise notifications for all three.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdHocMode))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowMode))]
    [NotifyPropertyChangedFor(nameof(PitchText))]
    private WhatsAppApiMessagingMode _messagingMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdHocMode))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowMode))]
    [NotifyPropertyChangedFor(nameof(PitchText))]
    private bool _canUseWorkflowMode;

    [ObservableProperty]
    private string _summaryText = string.Empty;

    [ObservableProperty]
    private string _newWorkItemLabel = "New work item";

    [ObservableProperty]
    private bool _isCaModule;

    [ObservableProperty]
    private bool _usesFilingTypes;

    [ObservableProperty]
    private string _autoSendStatusText = string.Empty;

    [ObservableProperty]
    private string _monthCostSummaryText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNextTrigger))]
    private string _nextTriggerText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionItems))]
    private string _attentionText = string.Empty;

    /// <summary>
    /// LoadUpcomingAndAttentionAsync replaces this collection with a new instance rather than
    /// editing it, so bindings receive a fresh collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OpsHealthItem> _attentionItems = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    public HomeViewModel(
        ISessionService sessionService,
        ILocalDeviceStateStore deviceStateStore,
        ILicensingService licensingService,
        IAdHocSendService adHocSendService,
        IOneTimeSendWatchSettingsService watchSettingsService,
        IWhatsAppApiOnboardingService onboardingService,
        IWorkItemService workItemService,
        IWorkflowCatalogService workflowCatalogService,
        IMessageStatsService messageStatsService,
        PlatformApiClient platformApiClient,
        IUpcomingReminderQuery upcomingReminderQuery,
        IOpsHealthService opsHealthService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _sessionService = sessionService;
        _deviceStateStore = deviceStateStore;
        _licensingService = licensingService;
        _adHocSendService = adHocSendService;
        _watchSettingsService = watchSettingsService;
        _onboardingService = onboardingService;
        _workItemService = workItemService;
        _workflowCatalogService = workflowCatalogService;
        _messageStatsService = messageStatsService;
        _platformApiClient = platformApiClient;
        _upcomingReminderQuery = upcomingReminderQuery;
        _opsHealthService = opsHealthService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
    }

    public bool HasErrorMessage =>
        !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Ad hoc is the fallback: when workflow mode is not allowed, the UI shows ad hoc even if the
    /// stored mode is Workflow.
    /// </summary>
    public bool IsAdHocMode => !IsWorkflowMode;

    /// <summary>
    /// For example, a stored mode of Workflow with an empty module type yields false.
    /// </summary>
    public bool IsWorkflowMode =>
        CanUseWorkflowMode && MessagingMode == WhatsAppApiMessagingMode.Workflow;

    public bool HasNextTrigger =>
        !string.IsNullOrWhiteSpace(NextTriggerText);

    public bool HasAttentionItems =>
        AttentionItems.Count > 0;

    /// <summary>
    /// No change notification is raised for BrandText; it is read from the session's module type
    /// whenever the binding evaluates it.
    /// </summary>
    public string BrandText =>
        ModuleTrustCopy.LongLine(_sessionService.Current.ModuleType);

    public string PitchText =>
        IsWorkflowMode
            ? "Create work items, assign a reminder workflow, and let FlowDesk send due-date messages automatically."
            : "Bring a spreadsheet or watch a folder from your other software. FlowDesk sends WhatsApp messages and tracks delivery status — without keeping a customer master.";

    /// <summary>
    /// IsBusy covers the whole sequence, and the finally block clears it even when a step throws.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var userResult = await _sessionService.LoadCurrentUserAsync();
            // If the user load fails, the cached session email is used; if that is also blank,
            // WelcomeText keeps its earlier value, "Welcome" at first.
            if (userResult.IsSuccess)
            {
                var user = userResult.Value!;
                // Trim removes the stray space when one name part is empty; if both are empty the
                // display name is blank and the greeting uses the email instead.
                _sessionService.Current.DisplayName = $"{user.FirstName} {user.LastName}".Trim();
                _sessionService.Current.Email = user.Email;
                WelcomeText = string.IsNullOrWhiteSpace(_sessionService.Current.DisplayName)
                    ? $"Welcome, {user.Email}"
                    : $"Welcome, {_sessionService.Current.DisplayName}";
            }
            else if (!string.IsNullOrWhiteSpace(_sessionService.Current.Email))
            {
                WelcomeText = $"Welcome, {_sessionService.Current.Email}";
            }

            var state = await _deviceStateStore.GetAsync();
            // The registration flag from local device state decides which fallbacks
            // ResolveLicenseStatusTextAsync may use.
            var licenseText = await ResolveLicenseStatusTextAsync(state.IsRegistered);
            var heartbeatText = state.LastHeartbeatUtc.HasValue
                ? $"Last heartbeat {state.LastHeartbeatUtc:u}"
                : "No heartbeat yet";
            // A typical result is "License valid · No heartbeat yet".
            StatusText = $"{licenseText} · {heartbeatText}";

            // This is set before MessagingMode and before the snapshot loads, because
            // IsWorkflowMode reads both values.
            CanUseWorkflowMode = !string.IsNullOrWhiteSpace(_sessionService.Current.ModuleType);
            var moduleType = _sessionService.Current.ModuleType;
            IsCaModule = ModuleWorkItemCopy.IsCa(moduleType);
            UsesFilingTypes = ModuleWorkItemCopy.UsesFilingTypes(moduleType);
            NewWorkItemLabel = ModuleWorkItemCopy.NewActionLabel(moduleType);

            var onboarding = await _onboardingService.GetStateAsync();
            // The stored mode is applied as is; IsWorkflowMode still checks CanUseWorkflowMode.
            MessagingMode = onboarding.MessagingMode;

            // These loads run one after another; an exception in one skips the rest and lands in
            // the catch below.
            await LoadSnapshotAsync();
            await LoadMonthCostSummaryAsync();
            await LoadUpcomingAndAttentionAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Home");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SelectAdHocModeAsync()
    {
        await SetMessagingModeAsync(WhatsAppApiMessagingMode.AdHoc);
    }

    [RelayCommand]
    private async Task SelectWorkflowModeAsync()
    {
        // Without this guard the persisted mode could become Workflow while IsWorkflowMode stays
        // false and the UI keeps showing ad hoc.
        if (!CanUseWorkflowMode) return;
        await SetMessagingModeAsync(WhatsAppApiMessagingMode.Workflow);
    }

    [RelayCommand]
    private void NewOneTimeSend() =>
        _navigationService.NavigateTo<AdHocComposeView>();

    [RelayCommand]
    private void OpenOneTimeSends() =>
        _navigationService.NavigateTo<AdHocSendsView>();

    [RelayCommand]
    private void NewWorkItem() =>
        _navigationService.NavigateTo<WorkItemDetailView>();

    [RelayCommand]
    private void NewFilingType() =>
        _navigationService.NavigateTo<NewFilingTypeWizardView>();

    [RelayCommand]
    private void OpenCustomers() => _navigationService.NavigateTo<CustomersView>();

    [RelayCommand]
    private void OpenWorkflows() => _navigationService.NavigateTo<WorkflowsView>();

    [RelayCommand]
    private void OpenCostDashboard() => _navigationService.NavigateTo<DashboardView>();

    [RelayCommand]
    private void OpenSettings() => _navigationService.NavigateTo<SystemSettingsView>();

    [RelayCommand]
    private void OpenReminderHistory() => _navigationService.NavigateTo<WorkflowLogsView>();

    /// <summary>
    /// A null item, or an action not listed in the switch, does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenAttentionItem(OpsHealthItem? item)
    {
        if (item == null) return;

        switch (item.Action)
        {
            case OpsHealthAction.OpenSettings:
                OpenSettings();
                break;
            case OpsHealthAction.OpenReminderHistory:
                OpenReminderHistory();
                break;
            case OpsHealthAction.OpenCostDashboard:
                OpenCostDashboard();
                break;
        }
    }

    private async Task SetMessagingModeAsync(WhatsAppApiMessagingMode mode)
    {
        // When the mode is unchanged, this skips the persistence call and both reloads.
        if (MessagingMode == mode) return;
        ErrorMessage = null;
        try
        {
            // The mode is saved first and the local MessagingMode changes only after that
            // succeeds, so a failed save leaves the screen on the old mode; the month cost is not
            // reloaded because it does not depend on the mode.
            await _onboardingService.SetMessagingModeAsync(mode);
            MessagingMode = mode;
            await LoadSnapshotAsync();
            await LoadUpcomingAndAttentionAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "Home");
        }
    }

    /// <summary>
    /// Exactly one of the two snapshot loaders fills SummaryText, and only the ad hoc path leaves
    /// AutoSendStatusText non-empty.
    /// </summary>
    private async Task LoadSnapshotAsync()
    {
        if (IsWorkflowMode)
        {
            await LoadWorkflowSnapshotAsync();
            return;
        }

        await LoadOneTimeSendSnapshotAsync();
    }

    private async Task LoadOneTimeSendSnapshotAsync()
    {
        // The counts below cover only the at most 20 batches this search returns.
        var results = await _adHocSendService.SearchAsync(new AdHocBatchSearchRequest { Take = 20 });
        var activeBatches = results.Count(batch =>
            batch.Status is Shared.Contracts.Enums.AdHocBatchStatus.Queued
                or Shared.Contracts.Enums.AdHocBatchStatus.Sending);
        // For example, three batches, one of them Sending, with failed counts 2, 0 and 1 give "3
        // recent batch(es) · 1 active · 3 failed row(s) in recent batches."
        var recentFailedRows = results.Sum(batch => batch.FailedCount);

        SummaryText = results.Count == 0
            ? "No sends yet. Upload a file to start WhatsApp messaging."
            : $"{results.Count} recent batch(es) · {activeBatches} active · {recentFailedRows} failed row(s) in recent batches.";

        var watchSettings = await _watchSettingsService.GetAsync();
        // There are three states: enabled with a folder means on, a folder without the enabled
        // flag means paused, and no folder means off, even if AutoSendEnabled is true.
        if (watchSettings.AutoSendEnabled &&
            !string.IsNullOrWhiteSpace(watchSettings.WatchFolderPath))
        {
            var file = watchSettings.LastProcessedUtc.HasValue
                ? $"last file {watchSettings.LastSeenFileName} at {watchSettings.LastProcessedUtc:g}"
                : "no files processed yet";
            AutoSendStatusText = $"Auto Send on · watching {watchSettings.WatchFolderPath} · {file}";
        }
        else if (!string.IsNullOrWhiteSpace(watchSettings.WatchFolderPath))
        {
            AutoSendStatusText = $"Auto Send paused · folder {watchSettings.WatchFolderPath}";
        }
        else
        {
            AutoSendStatusText = "Auto Send off. Enable it from a One-Time Send compose when you want folder-drop automation.";
        }
    }

    private async Task LoadWorkflowSnapshotAsync()
    {
        // This is cleared so that an auto-send line left over from ad hoc mode disappears after
        // switching to workflow mode.
        AutoSendStatusText = string.Empty;
        var moduleType = _sessionService.Current.ModuleType;
        // The first filter is passed as null, the status as Active, and a null module type is
        // coerced to an empty string.
        var workItemCount = await _workItemService.CountAsync(
            null,
            Shared.Contracts.Enums.WorkItemStatus.Active,
            CancellationToken.None,
            moduleType ?? string.Empty);
        var workflows = await _workflowCatalogService.ListAsync(moduleType);
        var activeWorkflows = workflows.Count(item => item.IsActive);

        // The empty-state message appears only when both counts are zero; for example, 0 work
        // items and 2 workflows with 1 active give "0 active work item(s) · 1 active workflow(s)
        // of 2."
        SummaryText = workItemCount == 0 && workflows.Count == 0
            ? "No work items or workflows yet. Add a work item or open the workflow catalog."
            : $"{workItemCount} active work item(s) · {activeWorkflows} active workflow(s) of {workflows.Count}.";
    }

    private async Task LoadMonthCostSummaryAsync()
    {
        // The month comes from UTC, so near a month boundary it can differ from the local calendar
        // month.
        var today = DateTime.UtcNow;
        var stats = await _messageStatsService.GetMonthlySummaryAsync(today.Year, today.Month);
        // If the pricing call fails or returns no value, the rate stays 0 and the estimate shows
        // ₹0.00 while the counts still appear.
        var utilityRate = 0m;

        var pricingResult = await _platformApiClient.GetAsync<WhatsAppPricingDto>(
            "/api/v1/whatsapp/pricing");
        if (pricingResult.IsSuccess && pricingResult.Value != null)
            utilityRate = pricingResult.Value.UtilityRateInr;

        // Only succeeded messages are costed; for example, 120 sent at a rate of 0.15 give ₹18.00.
        var estimate = stats.SucceededCount * utilityRate;

        MonthCostSummaryText =
            $"This month · {stats.SucceededCount} sent · {stats.FailedCount} failed · est. ₹{estimate:N2}";
    }

    private async Task LoadUpcomingAndAttentionAsync()
    {
        // In ad hoc mode there are no reminder triggers to show, so the line is cleared.
        if (!IsWorkflowMode)
        {
            NextTriggerText = string.Empty;
            OnPropertyChanged(nameof(HasNextTrigger));
        }
        else
        {
            // Only the next trigger is requested; the count due today comes from the same result.
            var upcoming = await _upcomingReminderQuery.GetUpcomingAsync(take: 1);
            if (upcoming.Next == null)
            {
                NextTriggerText = "No upcoming reminder triggers.";
            }
            else
            {
                // For example, a TodayCount of 2 appends " · 2 due today" after the trigger's
                // display text.
                var todayNote = upcoming.TodayCount > 0
                    ? $" · {upcoming.TodayCount} due today"
                    : string.Empty;
                NextTriggerText = $"Next trigger: {upcoming.Next.DisplayText}{todayNote}";
            }

            OnPropertyChanged(nameof(HasNextTrigger));
        }

        // Attention items are loaded in both modes.
        var attention = await _opsHealthService.GetAttentionItemsAsync();
        AttentionItems = new ObservableCollection<OpsHealthItem>(attention);
        // Each item becomes a bullet line, and the lines are joined with newlines; the text is
        // empty when there are no items.
        AttentionText = attention.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, attention.Select(item => $"• {item.Message}"));
        // HasAttentionItems depends on the collection's count, but the collection's setter raises
        // no notification for it, so it is raised here.
        OnPropertyChanged(nameof(HasAttentionItems));
    }

    /// <summary>
    /// The status is resolved through a fallback chain: server validation first, then the current
    /// license record for registered devices, then the registration flag alone.
    /// </summary>
    private async Task<string> ResolveLicenseStatusTextAsync(bool isRegistered)
    {
        var licenseResult = await _licensingService.ValidateAsync(CancellationToken.None);
        // Comparing with == true treats a missing value the same as an invalid license.
        if (licenseResult.IsSuccess && licenseResult.Value?.IsValid == true)
        {
            return licenseResult.Value.ExpiresAtUtc.HasValue
                ? $"License valid until {licenseResult.Value.ExpiresAtUtc:u}"
                : "License valid";
        }

        var currentResult = await _licensingService.GetCurrentAsync();
        // Only registered devices show the license record; an unregistered device skips straight
        // to "License status unavailable".
        if (currentResult.IsSuccess && currentResult.Value != null && isRegistered)
        {
            var license = currentResult.Value;
            var planLabel = string.IsNullOrWhiteSpace(license.PlanCode) ? "License" : license.PlanCode;
            var expiry = license.ExpiresAtUtc.HasValue ? $" until {license.ExpiresAtUtc:u}" : string.Empty;
            // For example, plan code "PRO", status Active, 3 of 5 seats and no expiry give "PRO
            // active (3/5 seats)".
            var seats = $" ({license.SeatsInUse}/{license.MaxSeats} seats)";
            // A status other than Active is shown by its enum name after the plan label.
            return license.Status == Shared.Contracts.Enums.LicenseStatus.Active
                ? $"{planLabel} active{expiry}{seats}"
                : $"{planLabel} {license.Status}{expiry}{seats}";
        }

        if (isRegistered)
            return "Device registered";

        return "License status unavailable";
    }
}
