/*
 * Builds a monthly messaging dashboard: sent and failed counts split into workflow and ad hoc, an
 * estimated cost from the WhatsApp utility rate, upcoming reminders when the account runs in
 * Workflow mode, and a banner of ops attention items. InitializeAsync loads everything in one
 * pass, in this order: stats, pricing, messaging mode, reminders, then attention items, writing
 * each result into properties the view binds to. Changing SelectedMonth or running the Refresh
 * command repeats that pass. An exception in any step skips the remaining steps and becomes
 * ErrorMessage, and IsBusy is cleared either way.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Ops;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.DTOs;

namespace SELSAREN.Desktop.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly IMessageStatsService _messageStatsService;
    private readonly PlatformApiClient _platformApiClient;
    private readonly IUpcomingReminderQuery _upcomingReminderQuery;
    private readonly IOpsHealthService _opsHealthService;
    private readonly IWhatsAppApiOnboardingService _onboardingService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Defaults to the first day of the current UTC month; assigning a new value triggers a reload
    /// through OnSelectedMonthChanged.
    /// </summary>
    [ObservableProperty]
    private DateTime _selectedMonth = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);

    [ObservableProperty]
    private int _succeededCount;

    [ObservableProperty]
    private int _failedCount;

    [ObservableProperty]
    private int _workflowSucceeded;

    [ObservableProperty]
    private int _workflowFailed;

    [ObservableProperty]
    private int _adHocSucceeded;

    [ObservableProperty]
    private int _adHocFailed;

    [ObservableProperty]
    private decimal _utilityRateInr;

    [ObservableProperty]
    private decimal _estimatedCostInr;

    [ObservableProperty]
    private string _monthLabel = string.Empty;

    [ObservableProperty]
    private string _breakdownText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionBanner))]
    private string _attentionBannerText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpcomingSection), nameof(HasUpcomingReminders))]
    private bool _isWorkflowMode;

    [ObservableProperty]
    private ObservableCollection<UpcomingReminderItem> _upcomingReminders = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpcomingReminders))]
    private string _upcomingHeaderText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasAttentionBanner => !string.IsNullOrWhiteSpace(AttentionBannerText);

    public bool ShowUpcomingSection => IsWorkflowMode;

    /// <summary>
    /// UpcomingReminders has no change notification for this property, so InitializeAsync raises it
    /// explicitly after replacing the collection.
    /// </summary>
    public bool HasUpcomingReminders => IsWorkflowMode && UpcomingReminders.Count > 0;

    public DashboardViewModel(
        IMessageStatsService messageStatsService,
        PlatformApiClient platformApiClient,
        IUpcomingReminderQuery upcomingReminderQuery,
        IOpsHealthService opsHealthService,
        IWhatsAppApiOnboardingService onboardingService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _messageStatsService = messageStatsService;
        _platformApiClient = platformApiClient;
        _upcomingReminderQuery = upcomingReminderQuery;
        _opsHealthService = opsHealthService;
        _onboardingService = onboardingService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
    }

    public async Task InitializeAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Rebuilds the date on day 1, so a SelectedMonth carrying any other day or time still
            // queries and labels the whole month.
            var month = new DateTime(SelectedMonth.Year, SelectedMonth.Month, 1);
            MonthLabel = month.ToString("MMMM yyyy");

            var stats = await _messageStatsService.GetMonthlySummaryAsync(month.Year, month.Month);
            SucceededCount = stats.SucceededCount;
            FailedCount = stats.FailedCount;
            WorkflowSucceeded = stats.WorkflowSucceeded;
            WorkflowFailed = stats.WorkflowFailed;
            AdHocSucceeded = stats.AdHocSucceeded;
            AdHocFailed = stats.AdHocFailed;
            BreakdownText = $"Workflow: {WorkflowSucceeded} sent, {WorkflowFailed} failed · Ad hoc: {AdHocSucceeded} sent, {AdHocFailed} failed";

            var pricingResult = await _platformApiClient.GetAsync<WhatsAppPricingDto>("/api/v1/whatsapp/pricing");
            // A pricing failure does not stop the load: the rate falls back to 0 and ErrorMessage
            // shows the result's error, or generic text when the call succeeded but returned no
            // value.
            if (pricingResult.IsSuccess && pricingResult.Value is not null)
            {
                UtilityRateInr = pricingResult.Value.UtilityRateInr;
            }
            else
            {
                UtilityRateInr = 0m;
                ErrorMessage = pricingResult.IsFailure
                    ? pricingResult.Error.Message
                    : "WhatsApp pricing is unavailable.";
            }

            // With a zero rate the estimate is zero; for example, 120 succeeded messages at 0.15
            // give 18.00.
            EstimatedCostInr = SucceededCount * UtilityRateInr;

            var onboarding = await _onboardingService.GetStateAsync();
            IsWorkflowMode = onboarding.MessagingMode == WhatsAppApiMessagingMode.Workflow;

            if (IsWorkflowMode)
            {
                var upcoming = await _upcomingReminderQuery.GetUpcomingAsync(10);
                UpcomingReminders = new ObservableCollection<UpcomingReminderItem>(upcoming.Items);
                // The header shows the today and later counts reported by the query, or a fallback
                // line when it returned no items.
                UpcomingHeaderText = upcoming.Items.Count == 0
                    ? "No upcoming reminder triggers."
                    : $"Upcoming reminders · {upcoming.TodayCount} today · {upcoming.FutureCount} later";
            }
            else
            {
                // Outside Workflow mode the list and header are reset, so reminders from an
                // earlier load in Workflow mode do not linger.
                UpcomingReminders = new ObservableCollection<UpcomingReminderItem>();
                UpcomingHeaderText = string.Empty;
            }
            OnPropertyChanged(nameof(ShowUpcomingSection));
            OnPropertyChanged(nameof(HasUpcomingReminders));

            var attention = await _opsHealthService.GetAttentionItemsAsync();
            // All attention messages are joined into one banner line separated by " · "; an empty
            // list gives an empty string, which hides the banner through HasAttentionBanner.
            AttentionBannerText = attention.Count == 0
                ? string.Empty
                : string.Join(" · ", attention.Select(item => item.Message));
            OnPropertyChanged(nameof(HasAttentionBanner));
        }
        catch (Exception ex)
        {
            // The exception manager turns the exception into the text shown to the user, with
            // "Dashboard" as its context; this replaces any pricing message set earlier in the
            // pass.
            ErrorMessage = _exceptionManager.Handle(ex, "Dashboard");
        }
        finally
        {
            // Runs on success and failure alike, so the busy indicator never stays on.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The returned task is discarded; errors are handled inside InitializeAsync, which reads the
    /// new SelectedMonth.
    /// </summary>
    partial void OnSelectedMonthChanged(DateTime value) => _ = InitializeAsync();

    /// <summary>
    /// Exposed as RefreshCommand; reloads the current month with the same pass.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync() => await InitializeAsync();

    /// <summary>
    /// Exposed as OpenReminderHistoryCommand; opens WorkflowLogsView through the navigation
    /// service.
    /// </summary>
    [RelayCommand]
    private void OpenReminderHistory() => _navigationService.NavigateTo<WorkflowLogsView>();
}
