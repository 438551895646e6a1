/*
 * Drives desktop startup after launch. It restores a saved session under a timeout, makes sure the
 * device is registered and any stored license validates, then syncs the catalog and refreshes
 * reminder work items. It then starts the heartbeat and routes to onboarding, CA setup, a startup
 * update prompt or the app shell. Failures that need a license open the activation view, and other
 * failures fall back to login. The heartbeat's device-access-lost event can fire at any time; it
 * stops the heartbeat and opens license activation on the UI context captured in InitializeAsync.
 */
using System.Windows.Forms;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.Update;
using SELSAREN.Shared.Contracts.Responses.Version;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Results;
using Microsoft.Extensions.Logging;
using NormalizedError = SELSAREN.Shared.Results.Error;

namespace SELSAREN.Desktop.Services;

public sealed class AppStartupService : IAppStartupService
{
    private readonly ISessionService _sessionService;
    private readonly ISecureTokenStore _secureTokenStore;
    private readonly ILocalDeviceStateStore _deviceStateStore;
    private readonly ILicensingService _licensingService;
    private readonly IDeviceRegistrationService _deviceRegistrationService;
    private readonly ICatalogSyncService _catalogSyncService;
    private readonly IReminderEngine _reminderEngine;
    private readonly IWhatsAppApiOnboardingService _whatsAppApiOnboardingService;
    private readonly ICaSetupOrchestrator _caSetupOrchestrator;
    private readonly IDesktopUpdateService _desktopUpdateService;
    private readonly IHeartbeatController _heartbeatController;
    private readonly INavigationService _navigationService;
    private readonly ILogger<AppStartupService> _logger;
    /// <summary>
    /// Captured at the start of InitializeAsync so the device-access-lost handler, which may fire
    /// on another thread, can post navigation back to it. It stays null if InitializeAsync never
    /// ran, and the handler then navigates inline.
    /// </summary>
    private SynchronizationContext? _uiContext;

    public AppStartupService(
        ISessionService sessionService,
        ISecureTokenStore secureTokenStore,
        ILocalDeviceStateStore deviceStateStore,
        ILicensingService licensingService,
        IDeviceRegistrationService deviceRegistrationService,
        ICatalogSyncService catalogSyncService,
        IReminderEngine reminderEngine,
        IWhatsAppApiOnboardingService whatsAppApiOnboardingService,
        ICaSetupOrchestrator caSetupOrchestrator,
        IDesktopUpdateService desktopUpdateService,
        IHeartbeatController heartbeatController,
        INavigationService navigationService,
        ILogger<AppStartupService> logger)
    {
        _sessionService = sessionService;
        _secureTokenStore = secureTokenStore;
        _deviceStateStore = deviceStateStore;
        _licensingService = licensingService;
        _deviceRegistrationService = deviceRegistrationService;
        _catalogSyncService = catalogSyncService;
        _reminderEngine = reminderEngine;
        _whatsAppApiOnboardingService = whatsAppApiOnboardingService;
        _caSetupOrchestrator = caSetupOrchestrator;
        _desktopUpdateService = desktopUpdateService;
        _heartbeatController = heartbeatController;
        _navigationService = navigationService;
        _logger = logger;
    }

    /// <summary>
    /// Caps only the session restore step; the caller's token can still cancel it earlier. With the
    /// default, a restore still pending after 30 seconds sends the user to login.
    /// </summary>
    internal TimeSpan SessionRestoreTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _uiContext = SynchronizationContext.Current;
        // Removing before adding keeps a single subscription when InitializeAsync runs more than
        // once, so one lost-access event never opens activation twice.
        _heartbeatController.DeviceAccessLost -= OnDeviceAccessLost;
        _heartbeatController.DeviceAccessLost += OnDeviceAccessLost;

        _logger.LogInformation("Restoring desktop session.");
        Result restoreResult;
        try
        {
            // The linked source cancels on either the caller's token or the timeout. The catch
            // filter below treats a cancellation as a timeout only when the caller's token is not
            // cancelled, so a cancel from the caller still propagates as an exception.
            using var restoreCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            restoreCts.CancelAfter(SessionRestoreTimeout);
            restoreResult = await _sessionService.RestoreAsync(restoreCts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Session restore timed out after {Timeout}; navigating to login.", SessionRestoreTimeout);
            _navigationService.NavigateTo<LoginView>();
            return;
        }

        // A failed restore is the ordinary no-saved-session path, so it is logged at information
        // level and sends the user to login.
        if (restoreResult.IsFailure)
        {
            _logger.LogInformation("No restored session ({Code}); navigating to login.", restoreResult.Error.Code);
            _navigationService.NavigateTo<LoginView>();
            return;
        }

        _logger.LogInformation("Session restored; continuing post-login startup.");
        var continueResult = await ContinueAfterLoginAsync(cancellationToken);
        // Only failures that ContinueAfterLoginAsync did not turn into license activation reach
        // this branch, so they end at login.
        if (continueResult.IsFailure)
        {
            _logger.LogWarning(
                "Post-login startup failed ({Code}): {Message}. Navigating to login.",
                continueResult.Error.Code,
                continueResult.Error.Message);
            _navigationService.NavigateTo<LoginView>();
        }
    }

    public async Task<Result> ContinueAfterLoginAsync(CancellationToken cancellationToken = default)
    {
        var licensed = await EnsureLicensedAndRegisteredAsync(cancellationToken);
        if (licensed.IsFailure)
        {
            // Licensing errors in the activation set open the activation view and report success,
            // so InitializeAsync does not also navigate to login. Any other failure is handed back
            // to the caller.
            if (RequiresLicenseActivation(licensed.Error))
            {
                OpenLicenseActivation(licensed.Error);
                return Result.Success();
            }

            return licensed;
        }

        await ContinueAfterLicensingAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Catalog sync and reminder refresh failures are only logged and never stop startup. Each path
    /// that ends in a view starts the heartbeat first, so onboarding, CA setup and the shell all
    /// run with device checks active.
    /// </summary>
    public async Task ContinueAfterLicensingAsync(CancellationToken cancellationToken = default)
    {
        var syncResult = await _catalogSyncService.SyncAsync(cancellationToken);
        if (syncResult.IsFailure)
        {
            _logger.LogWarning("Catalog sync failed after licensing: {Code} {Message}", syncResult.Error.Code, syncResult.Error.Message);
        }

        if (!await _whatsAppApiOnboardingService.IsCompleteAsync(cancellationToken))
        {
            _logger.LogInformation("WhatsApp API onboarding incomplete; opening setup wizard.");
            _heartbeatController.Start();
            _navigationService.NavigateTo<WhatsAppApiOnboardingView>();
            return;
        }

        // The comparison ignores case, so a module type of "ca" also needs CA setup; every other
        // module type skips that check.
        var isCa = string.Equals(_sessionService.Current.ModuleType, "CA", StringComparison.OrdinalIgnoreCase);
        if (isCa && !await _caSetupOrchestrator.IsSetupCompleteAsync(cancellationToken))
        {
            _logger.LogInformation("CA setup incomplete; opening CA setup wizard.");
            _heartbeatController.Start();
            _navigationService.NavigateTo<CaSetupView>();
            return;
        }

        var postOnboardingRefresh = await _reminderEngine.RefreshActiveWorkItemsAsync(cancellationToken);
        if (postOnboardingRefresh.IsFailure)
        {
            _logger.LogWarning(
                "Reminder occurrence refresh failed after licensing: {Code} {Message}",
                postOnboardingRefresh.Error.Code,
                postOnboardingRefresh.Error.Message);
        }

        // Started before the update prompt, so the heartbeat is already running while the dialog
        // is open.
        _heartbeatController.Start();

        // True means the app has been told to exit, so the shell must not be shown.
        if (await TryHandleStartupUpdateAsync(cancellationToken))
        {
            return;
        }

        _navigationService.NavigateTo<AppShellView>();
    }

    /// <summary>
    /// Returns true only when the app has been told to exit: a declined required update, a
    /// successful apply, or a failed apply of a required update. Every other outcome returns false
    /// so startup goes on to the shell. That includes an updater that cannot apply, a disabled
    /// auto-check, a failed check, a declined optional update and any thrown exception.
    /// </summary>
    private async Task<bool> TryHandleStartupUpdateAsync(CancellationToken cancellationToken)
    {
        if (!_desktopUpdateService.CanApplyUpdates)
        {
            return false;
        }

        try
        {
            var autoCheckEnabled = await _desktopUpdateService.IsAutoCheckEnabledAsync(cancellationToken);
            if (!autoCheckEnabled)
            {
                return false;
            }

            var checkResult = await _desktopUpdateService.CheckForUpdatesResultAsync(cancellationToken);
            // A failed check, a missing manifest or no newer version all count as nothing to do.
            if (checkResult.IsFailure || checkResult.Value is null || !checkResult.Value.IsUpdateAvailable)
            {
                return false;
            }

            var manifest = checkResult.Value;

            if (manifest.IsForced)
            {
                var required = MessageBox.Show(
                    $"Version {manifest.TargetVersion} is required before you can continue.{Environment.NewLine}{Environment.NewLine}Update now?",
                    "Required update",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // Declining a required update closes the app instead of letting the user go on
                // with the current version.
                if (required != DialogResult.Yes)
                {
                    Application.Exit();
                    return true;
                }
            }
            else
            {
                var optional = MessageBox.Show(
                    $"Version {manifest.TargetVersion} is available.{Environment.NewLine}{Environment.NewLine}Update now?",
                    "Update available",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (optional != DialogResult.Yes)
                {
                    return false;
                }
            }

            return await ApplyAndExitAsync(manifest, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup update check failed after licensing.");
            return false;
        }
    }

    /// <summary>
    /// On a failed apply the error is shown; a required update then still closes the app, while an
    /// optional one returns false so the user continues. A successful apply always exits and
    /// returns true.
    /// </summary>
    private async Task<bool> ApplyAndExitAsync(UpdateManifestResponse manifest, CancellationToken cancellationToken)
    {
        var result = await _desktopUpdateService.ApplyUpdateAsync(manifest, cancellationToken);
        if (result.IsFailure)
        {
            MessageBox.Show(
                result.Error.Message,
                "Update failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            if (manifest.IsForced)
            {
                Application.Exit();
                return true;
            }

            return false;
        }

        Application.Exit();
        return true;
    }

    /// <summary>
    /// Stops the heartbeat before ending the session, then clears the content host so the login
    /// view opens on an empty host.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        _heartbeatController.Stop();
        await _sessionService.SignOutAsync(cancellationToken);
        _navigationService.ResetContentHost();
        _navigationService.NavigateTo<LoginView>();
    }

    /// <summary>
    /// Registers the device first when local state says it is not registered, and stops on a
    /// registration failure. It validates the license only if a non-blank key is stored; with no
    /// key it succeeds without any license check.
    /// </summary>
    private async Task<Result> EnsureLicensedAndRegisteredAsync(CancellationToken cancellationToken)
    {
        var localState = await _deviceStateStore.GetAsync(cancellationToken);
        if (!localState.IsRegistered)
        {
            var registerResult = await _deviceRegistrationService.RegisterAsync(cancellationToken);
            if (registerResult.IsFailure)
            {
                return Result.Failure(registerResult.Error);
            }
        }

        var licenseKey = _secureTokenStore.GetLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return Result.Success();
        }

        var validateResult = await _licensingService.ValidateAsync(cancellationToken);
        if (validateResult.IsFailure)
        {
            return Result.Failure(validateResult.Error);
        }

        // A successful call with a null value or IsValid false becomes invalid_license_key, a code
        // RequiresLicenseActivation accepts. The user therefore lands on the activation view with
        // the server message or the default text.
        if (validateResult.Value?.IsValid != true)
        {
            return Result.Failure(new NormalizedError("invalid_license_key", validateResult.Value?.Message ?? "The license is not valid for this device."));
        }

        return Result.Success();
    }

    private void OnDeviceAccessLost(object? sender, NormalizedError error)
    {
        _heartbeatController.Stop();

        // Runs inline when no UI context was captured or the event already fires on that context.
        // Otherwise Post queues the same work onto the UI context without blocking the heartbeat's
        // thread.
        if (_uiContext is null || ReferenceEquals(_uiContext, SynchronizationContext.Current))
        {
            _navigationService.ResetContentHost();
            OpenLicenseActivation(error);
            return;
        }

        _uiContext.Post(_ =>
        {
            _navigationService.ResetContentHost();
            OpenLicenseActivation(error);
        }, null);
    }

    private void OpenLicenseActivation(NormalizedError error)
    {
        // license_not_found is passed on as null, so the activation view opens without an error;
        // any other code is handed to the view.
        var cachedError = error.Code == "license_not_found" ? null : error;
        _navigationService.NavigateTo<LicenseActivationView>(cachedError);
    }

    /// <summary>
    /// For any code not listed here, ContinueAfterLoginAsync returns the failure, and
    /// InitializeAsync turns it into a login redirect.
    /// </summary>
    private static bool RequiresLicenseActivation(NormalizedError error)
        => error.Code is "license_not_found"
            or "invalid_license_key"
            or "license_expired"
            or "license_revoked"
            or "organization_mismatch"
            or "device_revoked"
            or "device_not_found";
}
