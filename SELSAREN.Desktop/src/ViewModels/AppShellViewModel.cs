/*
 * Drives the main window's navigation: it decides which sections are shown for the current module
 * type, tracks which section is highlighted, and turns the WhatsApp pause state into status-bar
 * text. The constructor subscribes to the WhatsApp session gate and syncs once. InitializeAsync
 * then resolves the visibility flags, brand text and work-item label, and opens Home. Each Go
 * command checks the flag that shows its entry and otherwise falls back to AdHocSends, or to Home
 * for CA setup. OnContentNavigated keeps the highlight right when navigation starts elsewhere.
 * StatusMessage is shared by the WhatsApp Ready command and SyncWhatsAppGateState, which may clear
 * text written by either.
 */
using System.ComponentModel;

using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.ViewModels;

public partial class AppShellViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;
    private readonly IAppStartupService _appStartupService;
    private readonly IModuleUiVocabulary _vocabulary;
    private readonly IWorkflowLogService _workflowLogService;
    private readonly ICaSetupOrchestrator _caSetupOrchestrator;
    /// <summary>
    /// Subscribed once in the constructor; its IsPaused and PauseMessage are copied into
    /// IsWhatsAppPaused and StatusMessage by SyncWhatsAppGateState.
    /// </summary>
    private readonly IWhatsAppDesktopSessionGate _whatsAppSessionGate;
    private readonly ISessionService _sessionService;
    private readonly IAppSettingsStore _appSettingsStore;
    private readonly ILogger<AppShellViewModel> _logger;

    public AppShellViewModel(
        INavigationService navigationService,
        IAppStartupService appStartupService,
        IModuleUiVocabulary vocabulary,
        IWorkflowLogService workflowLogService,
        ICaSetupOrchestrator caSetupOrchestrator,
        IWhatsAppDesktopSessionGate whatsAppSessionGate,
        ISessionService sessionService,
        IAppSettingsStore appSettingsStore,
        ILogger<AppShellViewModel> logger)
    {
        _navigationService = navigationService;
        _appStartupService = appStartupService;
        _vocabulary = vocabulary;
        _workflowLogService = workflowLogService;
        _caSetupOrchestrator = caSetupOrchestrator;
        _whatsAppSessionGate = whatsAppSessionGate;
        _sessionService = sessionService;
        _appSettingsStore = appSettingsStore;
        _logger = logger;
        // Subscribing and then syncing at once means a gate that is already paused is shown before
        // any change event arrives.
        _whatsAppSessionGate.PropertyChanged += OnWhatsAppGateChanged;
        SyncWhatsAppGateState();
    }

    /// <summary>
    /// Depends only on IsWhatsAppPaused, whose NotifyPropertyChangedFor attribute raises this
    /// property's change when the pause flag flips.
    /// </summary>
    public bool CanSignalWhatsAppReady => IsWhatsAppPaused;

    /// <summary>
    /// Shown only while the CA module is active and its setup is unfinished. Module "CA" with setup
    /// complete gives false, which hides the entry and makes GoCaSetup fall back to Home.
    /// </summary>
    public bool IsCaSetupNavVisible => IsCaModuleVisible && !IsCaSetupComplete;

    public bool IsWorkflowsNavVisible => AreModuleFeaturesVisible;

    /// <summary>
    /// _vocabularyModuleType is a plain field with no change notification. This value is re-raised
    /// only through the AreModuleFeaturesVisible and IsCaModuleVisible setters, so InitializeAsync
    /// assigns the field before setting those flags.
    /// </summary>
    public bool IsFilingTypesNavVisible =>
        AreModuleFeaturesVisible && ModuleWorkItemCopy.UsesFilingTypes(_vocabularyModuleType);

    /// <summary>
    /// Keeps reminders reachable without a module when reminder history exists, and Logs navigation
    /// is gated on that same history flag.
    /// </summary>
    public bool IsRemindersSectionVisible =>
        AreModuleFeaturesVisible || IsReminderHistoryVisible;

    [ObservableProperty]
    private AppShellSection _selectedSection;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Setting this flag also raises change for the three nav properties computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRemindersSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowsNavVisible))]
    [NotifyPropertyChangedFor(nameof(IsFilingTypesNavVisible))]
    private bool _areModuleFeaturesVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCaSetupNavVisible))]
    [NotifyPropertyChangedFor(nameof(IsFilingTypesNavVisible))]
    private bool _isCaModuleVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCaSetupNavVisible))]
    private bool _isCaSetupComplete;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRemindersSectionVisible))]
    private bool _isReminderHistoryVisible;

    /// <summary>
    /// Default label; InitializeAsync replaces it with the vocabulary's "WorkItemPlural" entry when
    /// one exists.
    /// </summary>
    [ObservableProperty]
    private string _workItemsNavLabel = "Work items";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSignalWhatsAppReady))]
    private bool _isWhatsAppPaused;

    [ObservableProperty]
    private string _organizationDisplayName = "FlowDesk";

    /// <summary>
    /// Tagline for an unknown module; RefreshBrandChromeAsync replaces it once the module type is
    /// known.
    /// </summary>
    [ObservableProperty]
    private string _brandTagline = ModuleTrustCopy.ShortLine(null);

    /// <summary>
    /// Module type cached by InitializeAsync for IsFilingTypesNavVisible; null until then.
    /// </summary>
    private string? _vocabularyModuleType;

    public async Task InitializeAsync()
    {
        var moduleType = await _vocabulary.GetCurrentModuleTypeAsync();
        _vocabularyModuleType = moduleType;
        // A null, empty or whitespace module type hides every module-dependent entry.
        AreModuleFeaturesVisible = !string.IsNullOrWhiteSpace(moduleType);
        // Case-insensitive, so "ca" and "Ca" also count as the CA module.
        IsCaModuleVisible = string.Equals(moduleType, "CA", StringComparison.OrdinalIgnoreCase);
        // The && short-circuits, so the orchestrator is queried only for the CA module; other
        // modules get false.
        IsCaSetupComplete = IsCaModuleVisible && await _caSetupOrchestrator.IsSetupCompleteAsync();
        // With module features on, history is always visible. Without them, it shows only if any
        // workflow log exists, so history from earlier use stays reachable.
        if (AreModuleFeaturesVisible)
        {
            IsReminderHistoryVisible = true;
        }
        else
        {
            IsReminderHistoryVisible = await _workflowLogService.HasAnyAsync();
        }

        // Runs after the flags are set and before the log, so the logged state matches what the
        // shell shows.
        await RefreshBrandChromeAsync(moduleType);

        _logger.LogInformation(
            "Shell navigation visibility resolved. ModuleType={ModuleType}, ModuleFeatures={ModuleFeatures}, WorkflowsNav={WorkflowsNav}, FilingTypesNav={FilingTypesNav}, CaSetupNav={CaSetupNav}, ReminderHistory={ReminderHistory}.",
            moduleType ?? "(none)",
            AreModuleFeaturesVisible,
            IsWorkflowsNavVisible,
            IsFilingTypesNavVisible,
            IsCaSetupNavVisible,
            IsReminderHistoryVisible);

        var vocab = await _vocabulary.GetCurrentVocabularyAsync();
        // A missing "WorkItemPlural" key keeps the plain "Work items" label.
        WorkItemsNavLabel = vocab.TryGetValue("WorkItemPlural", out var plural)
            ? plural.DisplayLabel
            : "Work items";

        SelectedSection = AppShellSection.Home;
        // Re-syncs before the first navigation so a pause raised during the awaits above is shown.
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<HomeView>();
    }

    private async Task RefreshBrandChromeAsync(string? moduleType)
    {
        // When the session has no organization name, the last cached name is written back into the
        // session, so later readers of the session see it too.
        if (string.IsNullOrWhiteSpace(_sessionService.Current.OrganizationName))
        {
            var cached = await _appSettingsStore.GetAsync("LastOrganizationName");
            if (!string.IsNullOrWhiteSpace(cached))
            {
                _sessionService.Current.OrganizationName = cached;
            }
        }

        OrganizationDisplayName = ModuleTrustCopy.OrganizationDisplayName(_sessionService.Current.OrganizationName);
        // ?? falls back only on null: an empty string from the vocabulary is passed to ShortLine
        // as is, not replaced by the session's module type.
        BrandTagline = ModuleTrustCopy.ShortLine(moduleType ?? _sessionService.Current.ModuleType);
    }

    /// <summary>
    /// Discards the task, so the caller does not wait, and any exception stays on the discarded
    /// task.
    /// </summary>
    public void Initialize() => _ = InitializeAsync();

    /// <summary>
    /// Maps the displayed view to its nav section, with detail and compose views sharing their
    /// list's section. A view type not listed here leaves SelectedSection unchanged.
    /// </summary>
    public void OnContentNavigated(Type viewType)
    {
        if (viewType == typeof(HomeView))
        {
            SelectedSection = AppShellSection.Home;
        }
        else if (viewType == typeof(DashboardView))
        {
            SelectedSection = AppShellSection.Dashboard;
        }
        else if (viewType == typeof(CustomersView) || viewType == typeof(CustomerDetailView))
        {
            SelectedSection = AppShellSection.Customers;
        }
        else if (viewType == typeof(WorkItemsView) || viewType == typeof(WorkItemDetailView))
        {
            SelectedSection = AppShellSection.WorkItems;
        }
        else if (viewType == typeof(CaSetupView) || viewType == typeof(NewFilingTypeWizardView))
        {
            // The filing-type wizard highlights Home rather than CA Setup; only CaSetupView itself
            // selects CaSetup.
            SelectedSection = viewType == typeof(NewFilingTypeWizardView)
                ? AppShellSection.Home
                : AppShellSection.CaSetup;
        }
        else if (viewType == typeof(FilingTypesView) || viewType == typeof(FilingTypeDetailView))
        {
            SelectedSection = AppShellSection.FilingTypes;
        }
        else if (viewType == typeof(WorkflowsView) || viewType == typeof(WorkflowDetailView))
        {
            SelectedSection = AppShellSection.Workflows;
        }
        else if (viewType == typeof(TemplatesView))
        {
            SelectedSection = AppShellSection.Templates;
        }
        else if (viewType == typeof(WorkflowLogsView))
        {
            SelectedSection = AppShellSection.Logs;
        }
        else if (viewType == typeof(AdHocSendsView) || viewType == typeof(AdHocComposeView))
        {
            SelectedSection = AppShellSection.AdHocSends;
        }
        else if (viewType == typeof(ImportView))
        {
            SelectedSection = AppShellSection.Import;
        }
        else if (viewType == typeof(SystemSettingsView))
        {
            SelectedSection = AppShellSection.Settings;
        }
    }

    [RelayCommand]
    private void GoHome()
    {
        // Every Go command follows the same order: set the highlight, re-sync WhatsApp status,
        // then navigate.
        SelectedSection = AppShellSection.Home;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<HomeView>();
    }

    [RelayCommand]
    private void GoDashboard()
    {
        SelectedSection = AppShellSection.Dashboard;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<DashboardView>();
    }

    [RelayCommand]
    private void GoCustomers()
    {
        // Hidden module sections send the user to AdHocSends, which has no guard of its own.
        if (!AreModuleFeaturesVisible)
        {
            GoAdHocSends();
            return;
        }

        SelectedSection = AppShellSection.Customers;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<CustomersView>();
    }

    [RelayCommand]
    private void GoWorkItems()
    {
        if (!AreModuleFeaturesVisible)
        {
            GoAdHocSends();
            return;
        }

        SelectedSection = AppShellSection.WorkItems;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<WorkItemsView>();
    }

    [RelayCommand]
    private void GoCaSetup()
    {
        // Unlike the other guarded commands, CA setup falls back to Home.
        if (!IsCaSetupNavVisible)
        {
            GoHome();
            return;
        }

        SelectedSection = AppShellSection.CaSetup;
        SyncWhatsAppGateState();
        // Unlike the other commands, this passes a string argument through the navigation service.
        _navigationService.NavigateTo<CaSetupView>("reopen");
    }

    [RelayCommand]
    private void GoFilingTypes()
    {
        if (!IsFilingTypesNavVisible)
        {
            GoAdHocSends();
            return;
        }

        SelectedSection = AppShellSection.FilingTypes;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<FilingTypesView>();
    }

    [RelayCommand]
    private void GoWorkflows()
    {
        if (!IsWorkflowsNavVisible)
        {
            GoAdHocSends();
            return;
        }

        SelectedSection = AppShellSection.Workflows;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<WorkflowsView>();
    }

    [RelayCommand]
    private void GoTemplates()
    {
        SelectedSection = AppShellSection.Templates;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<TemplatesView>();
    }

    [RelayCommand]
    private void GoLogs()
    {
        // Logs are gated on reminder history, not on module features, so they stay reachable
        // without a module when logs exist.
        if (!IsReminderHistoryVisible)
        {
            GoAdHocSends();
            return;
        }

        SelectedSection = AppShellSection.Logs;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<WorkflowLogsView>();
    }

    [RelayCommand]
    private void GoAdHocSends()
    {
        SelectedSection = AppShellSection.AdHocSends;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<AdHocSendsView>();
    }

    [RelayCommand]
    private void GoSettings()
    {
        SelectedSection = AppShellSection.Settings;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<SystemSettingsView>();
    }

    [RelayCommand]
    private void GoImport()
    {
        if (!AreModuleFeaturesVisible)
        {
            GoAdHocSends();
            return;
        }

        SelectedSection = AppShellSection.Import;
        SyncWhatsAppGateState();
        _navigationService.NavigateTo<ImportView>();
    }

    [RelayCommand]
    private void WhatsAppReady()
    {
        // On success the flag is cleared here at once instead of waiting for a gate event. The
        // confirmation text contains "resume", so a later sync leaves it in place.
        if (_whatsAppSessionGate.SignalReady())
        {
            StatusMessage = "WhatsApp Desktop ready. Sends will resume. Keep WhatsApp Desktop open and logged in. Do not lock the screen, sleep the PC, or use the mouse/keyboard while auto-send is running. Leave the PC plugged in when possible.";
            IsWhatsAppPaused = false;
            return;
        }

        // A refused signal re-reads the gate so the flag and message show its real state.
        SyncWhatsAppGateState();
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // The content host is reset before sign-out starts.
        _navigationService.ResetContentHost();
        await _appStartupService.SignOutAsync();
    }

    private void OnWhatsAppGateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so it also triggers a sync.
        if (e.PropertyName is nameof(IWhatsAppDesktopSessionGate.IsPaused)
            or nameof(IWhatsAppDesktopSessionGate.PauseMessage)
            or null)
        {
            SyncWhatsAppGateState();
        }
    }

    private void SyncWhatsAppGateState()
    {
        IsWhatsAppPaused = _whatsAppSessionGate.IsPaused;

        // The pause text is the gate's own message, or a default when it has none, followed by the
        // same keep-awake advice used in WhatsAppReady.
        if (_whatsAppSessionGate.IsPaused)
        {
            StatusMessage = (_whatsAppSessionGate.PauseMessage ?? "WhatsApp logged out or is not ready. Log in to WhatsApp Desktop, then click Ready to resume the batch.")
                + " Keep WhatsApp Desktop open and logged in. Do not lock the screen, sleep the PC, or use the mouse/keyboard while auto-send is running. Leave the PC plugged in when possible.";
        }
        else if (StatusMessage.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase)
                 && StatusMessage.Contains("Ready", StringComparison.OrdinalIgnoreCase)
                 && !StatusMessage.Contains("resume", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = string.Empty;
        }
    }
}
