/*
 * Backs a system settings screen. It loads WhatsApp Business API credentials, inbound-document
 * options, launch options, update state and folder-watch automation from injected services into
 * observable properties, then lets the user save, test or change each group through relay commands
 * and public async methods. InitializeAsync must run first: it reads the module type, which
 * decides whether CA-only fields show and whether workflow mode is allowed, and fills every group.
 * Each action clears the messages, calls one service, and reports a failed Result or a handled
 * exception through ErrorMessage. On success it reloads the affected group so the screen mirrors
 * stored state.
 */
using System.Windows.Forms;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Shared.Results;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Database;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Desktop.Services.Update;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Shared.Abstractions.System;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Responses.Version;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class SystemSettingsViewModel : ObservableObject
{
	private readonly IAppSettingsStore appSettingsStore;
	private readonly IWhatsAppConnectionService whatsAppConnectionService;
	private readonly IDesktopDatabaseBackupService databaseBackupService;
	private readonly IDesktopShortcutService desktopShortcutService;
	private readonly IDesktopUpdateService desktopUpdateService;
	private readonly IOneTimeSendWatchSettingsService oneTimeSendWatchSettingsService;
	private readonly IImportWatchSettingsService importWatchSettingsService;
	private readonly IWhatsAppApiOnboardingService onboardingService;
	private readonly ISessionService sessionService;
	private readonly IModuleUiVocabulary vocabulary;
	private readonly IApplicationInfo applicationInfo;
	private readonly IExceptionManager exceptionManager;
	/// <summary>
	/// Plain field read by IsCaModule and stays null until InitializeAsync sets it; it has no
	/// change notification, so InitializeAsync raises the dependent properties itself.
	/// </summary>
	private string? _moduleType;

	[ObservableProperty]
	private string _whatsAppPhoneNumberId = string.Empty;

	/// <summary>
	/// Holds only a token typed by the user. Initialize, save and test all reset it to empty, and
	/// the shown code never fills it from storage.
	/// </summary>
	[ObservableProperty]
	private string _whatsAppAccessToken = string.Empty;

	[ObservableProperty]
	private string _whatsAppWabaId = string.Empty;

	[ObservableProperty]
	private string _documentsRootFolder = string.Empty;

	/// <summary>
	/// Starts as the default keywords joined with comma-space; InitializeAsync replaces it with the
	/// stored value after a parse-then-format round trip.
	/// </summary>
	[ObservableProperty]
	private string _submittedKeywords = string.Join(", ", WhatsAppInboundKeywords.DefaultSubmittedKeywords);

	[ObservableProperty]
	private string _connectionStatus = "Not connected";

	[ObservableProperty]
	private string _inboundStatus = "Inbound documents: not listening";

	[ObservableProperty]
	private bool _startOnWindowsSignIn;

	[ObservableProperty]
	private string _desktopShortcutStatus = string.Empty;

	/// <summary>
	/// MessagingMode and CanUseWorkflowMode both feed IsWorkflowMode, so a change to either
	/// re-raises every property derived from it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsWorkflowMode))]
	[NotifyPropertyChangedFor(nameof(IsAdHocMode))]
	[NotifyPropertyChangedFor(nameof(ShowOneTimeSendAutomation))]
	[NotifyPropertyChangedFor(nameof(ShowImportAutomation))]
	[NotifyPropertyChangedFor(nameof(AutomationSectionTitle))]
	private WhatsAppApiMessagingMode _messagingMode;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsWorkflowMode))]
	[NotifyPropertyChangedFor(nameof(IsAdHocMode))]
	[NotifyPropertyChangedFor(nameof(ShowOneTimeSendAutomation))]
	[NotifyPropertyChangedFor(nameof(ShowImportAutomation))]
	[NotifyPropertyChangedFor(nameof(AutomationSectionTitle))]
	private bool _canUseWorkflowMode;

	[ObservableProperty]
	private string _currentAppVersion = string.Empty;

	[ObservableProperty]
	private string _updateStatus = "Updates have not been checked yet.";

	[ObservableProperty]
	private bool _checkForUpdatesAutomatically = true;

	/// <summary>
	/// Together with IsBusy and UpdateAvailable, this gates the two update commands; the attributes
	/// raise only the Can* properties, so the commands' CanExecute is re-raised separately in the
	/// update actions.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanCheckForUpdates))]
	[NotifyPropertyChangedFor(nameof(CanApplyUpdate))]
	private bool _updateActionsEnabled = true;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanApplyUpdate))]
	private bool _updateAvailable;

	[ObservableProperty]
	private string _autoSendStatus = "One-Time Send Auto Send: not configured";

	[ObservableProperty]
	private string _autoSendFolderPath = string.Empty;

	[ObservableProperty]
	private string _autoSendChannelSummary = string.Empty;

	/// <summary>
	/// Enabled and Configured together decide whether stop, resume or save-folder is offered; the
	/// relay commands' CanExecute is re-raised by NotifyWatchCommandStates, not by these
	/// attributes.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanStopAutoSend))]
	[NotifyPropertyChangedFor(nameof(CanResumeAutoSend))]
	[NotifyPropertyChangedFor(nameof(CanSaveAutoSendFolder))]
	private bool _autoSendEnabled;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanResumeAutoSend))]
	[NotifyPropertyChangedFor(nameof(CanSaveAutoSendFolder))]
	private bool _autoSendConfigured;

	[ObservableProperty]
	private string _masterAutoImportStatus = "Master Auto Import: not configured";

	[ObservableProperty]
	private string _masterAutoImportFolderPath = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanStopMasterAutoImport))]
	[NotifyPropertyChangedFor(nameof(CanResumeMasterAutoImport))]
	[NotifyPropertyChangedFor(nameof(CanSaveMasterAutoImportFolder))]
	private bool _masterAutoImportEnabled;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanResumeMasterAutoImport))]
	[NotifyPropertyChangedFor(nameof(CanSaveMasterAutoImportFolder))]
	private bool _masterAutoImportConfigured;

	[ObservableProperty]
	private string _renewalAutoImportStatus = "Renewal Auto Import: not configured";

	[ObservableProperty]
	private string _renewalAutoImportFolderPath = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanStopRenewalAutoImport))]
	[NotifyPropertyChangedFor(nameof(CanResumeRenewalAutoImport))]
	[NotifyPropertyChangedFor(nameof(CanSaveRenewalAutoImportFolder))]
	private bool _renewalAutoImportEnabled;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanResumeRenewalAutoImport))]
	[NotifyPropertyChangedFor(nameof(CanSaveRenewalAutoImportFolder))]
	private bool _renewalAutoImportConfigured;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasStatusMessage))]
	private string? _statusMessage;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasErrorMessage))]
	private string? _errorMessage;

	/// <summary>
	/// Set by the long-running actions while they run; it notifies CanSave directly, and the other
	/// Can* values that read it are re-raised by hand in the finally blocks of InitializeAsync and
	/// the update actions.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanSave))]
	private bool _isBusy;

	/// <summary>
	/// Only stores the injected services; nothing is read until InitializeAsync runs.
	/// </summary>
	public SystemSettingsViewModel(
		IAppSettingsStore appSettingsStore,
		IWhatsAppConnectionService whatsAppConnectionService,
		IDesktopDatabaseBackupService databaseBackupService,
		IDesktopShortcutService desktopShortcutService,
		IDesktopUpdateService desktopUpdateService,
		IOneTimeSendWatchSettingsService oneTimeSendWatchSettingsService,
		IImportWatchSettingsService importWatchSettingsService,
		IWhatsAppApiOnboardingService onboardingService,
		ISessionService sessionService,
		IModuleUiVocabulary vocabulary,
		IApplicationInfo applicationInfo,
		IExceptionManager exceptionManager)
	{
		this.appSettingsStore = appSettingsStore;
		this.whatsAppConnectionService = whatsAppConnectionService;
		this.databaseBackupService = databaseBackupService;
		this.desktopShortcutService = desktopShortcutService;
		this.desktopUpdateService = desktopUpdateService;
		this.oneTimeSendWatchSettingsService = oneTimeSendWatchSettingsService;
		this.importWatchSettingsService = importWatchSettingsService;
		this.onboardingService = onboardingService;
		this.sessionService = sessionService;
		this.vocabulary = vocabulary;
		this.applicationInfo = applicationInfo;
		this.exceptionManager = exceptionManager;
	}

	public bool IsCaModule => ModuleWorkItemCopy.IsCa(_moduleType);

	public bool IsDocumentsRootVisible => IsCaModule;

	public bool CanSave => !IsBusy;

	public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

	public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

	/// <summary>
	/// Workflow needs both an available module and the Workflow mode. With CanUseWorkflowMode
	/// false, a stored Workflow mode still counts as ad hoc, so the One-Time Send automation shows
	/// instead of import automation.
	/// </summary>
	public bool IsWorkflowMode => CanUseWorkflowMode && MessagingMode == WhatsAppApiMessagingMode.Workflow;

	public bool IsAdHocMode => !IsWorkflowMode;

	public bool ShowOneTimeSendAutomation => IsAdHocMode;

	public bool ShowImportAutomation => IsWorkflowMode;

	public string AutomationSectionTitle =>
		IsWorkflowMode ? "Import folder automation" : "One-Time Send folder automation";

	/// <summary>
	/// Stop needs only an enabled watch, resume needs a configured watch that is off, and saving a
	/// folder needs a configured one; all are blocked while busy. Example: configured true, enabled
	/// false, not busy gives resume and save on, stop off.
	/// </summary>
	public bool CanStopAutoSend => AutoSendEnabled && !IsBusy;

	public bool CanResumeAutoSend => AutoSendConfigured && !AutoSendEnabled && !IsBusy;

	public bool CanSaveAutoSendFolder => AutoSendConfigured && !IsBusy;

	public bool CanStopMasterAutoImport => MasterAutoImportEnabled && !IsBusy;

	public bool CanResumeMasterAutoImport => MasterAutoImportConfigured && !MasterAutoImportEnabled && !IsBusy;

	public bool CanSaveMasterAutoImportFolder => MasterAutoImportConfigured && !IsBusy;

	public bool CanStopRenewalAutoImport => RenewalAutoImportEnabled && !IsBusy;

	public bool CanResumeRenewalAutoImport => RenewalAutoImportConfigured && !RenewalAutoImportEnabled && !IsBusy;

	public bool CanSaveRenewalAutoImportFolder => RenewalAutoImportConfigured && !IsBusy;

	public bool CanCheckForUpdates => !IsBusy && UpdateActionsEnabled;

	/// <summary>
	/// Also asks the update service whether this build can apply updates at all; that value has no
	/// change notification of its own.
	/// </summary>
	public bool CanApplyUpdate => !IsBusy && UpdateActionsEnabled && UpdateAvailable && desktopUpdateService.CanApplyUpdates;

	/// <summary>
	/// Loads every group in order (module, messaging mode, documents root, keywords, launch
	/// options, update state, watch settings, connection ids and status); a failure in any step
	/// skips the rest but still clears IsBusy.
	/// </summary>
	public async Task InitializeAsync()
	{
		IsBusy = true;
		ErrorMessage = null;
		try
		{
			var moduleType = await vocabulary.GetCurrentModuleTypeAsync();
			_moduleType = moduleType;
			OnPropertyChanged(nameof(IsCaModule));
			OnPropertyChanged(nameof(IsDocumentsRootVisible));
			// Workflow is allowed when either the current session or the vocabulary service
			// reports a non-blank module type.
			CanUseWorkflowMode = !string.IsNullOrWhiteSpace(sessionService.Current.ModuleType) ||
				!string.IsNullOrWhiteSpace(_moduleType);

			var onboarding = await onboardingService.GetStateAsync();
			MessagingMode = onboarding.MessagingMode;

			// A missing setting becomes an empty string so the bound text box never receives null.
			var root = await appSettingsStore.GetAsync("WhatsAppApi.DocumentsRootFolder");
			DocumentsRootFolder = root ?? string.Empty;

			var keywords = await appSettingsStore.GetAsync("Ca.DocumentSubmittedKeywords");
			// Parsing and re-formatting normalises whatever was stored into the same layout that
			// SaveAsync writes back.
			SubmittedKeywords = WhatsAppInboundKeywords.FormatSubmittedKeywords(
				WhatsAppInboundKeywords.ParseSubmittedKeywords(keywords));

			WhatsAppAccessToken = string.Empty;
			RefreshLaunchOptions();
			await LoadUpdateSettingsAsync();
			await LoadWatchSettingsAsync();

			// Ids come from the connection service, not the settings store; a null id becomes
			// empty here, unlike ConnectWithMetaAsync, which keeps the typed value.
			var status = await whatsAppConnectionService.GetStatusAsync();
			WhatsAppPhoneNumberId = status.PhoneNumberId ?? string.Empty;
			WhatsAppWabaId = status.WabaId ?? string.Empty;
			// Runs without subscription verification, so after load the inbound line reads at most
			// "credentials stored".
			await RefreshConnectionStatusAsync();
		}
		catch (Exception ex)
		{
			// The handler returns the text to show; the context string only labels where the
			// failure happened.
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.Load");
		}
		finally
		{
			IsBusy = false;
			// Watch and update command availability depends on IsBusy and on flags set during
			// load, so every CanExecute is re-raised after IsBusy drops back to false, including
			// when load failed.
			NotifyWatchCommandStates();
			OnPropertyChanged(nameof(CanCheckForUpdates));
			OnPropertyChanged(nameof(CanApplyUpdate));
		}
	}

	/// <summary>
	/// Fills version and update fields from the service's cached state without contacting the
	/// update source.
	/// </summary>
	private async Task LoadUpdateSettingsAsync()
	{
		CurrentAppVersion = applicationInfo.Version;
		var autoCheck = await desktopUpdateService.IsAutoCheckEnabledAsync();
		CheckForUpdatesAutomatically = autoCheck;
		UpdateActionsEnabled = true;
		// Uses the manifest from an earlier check in this session; comparing with true turns a
		// missing manifest into false.
		UpdateAvailable = desktopUpdateService.LastManifest?.IsUpdateAvailable == true;

		var lastChecked = await desktopUpdateService.GetLastCheckUtcAsync();
		// Order matters: a build that cannot apply updates shows that notice even when a last
		// check time exists.
		if (!desktopUpdateService.CanApplyUpdates)
		{
			UpdateStatus = "Installed builds can apply updates. Development (F5) builds check only.";
		}
		else if (lastChecked is null)
		{
			UpdateStatus = "Updates have not been checked yet.";
		}
		else
		{
			// The "u" format prints the universal sortable pattern ending in Z.
			UpdateStatus = $"Last checked {lastChecked:u} (UTC).";
		}

		// The setters above already raise these through their attributes, but CanApplyUpdates from
		// the service does not notify, so both are raised again here.
		OnPropertyChanged(nameof(CanCheckForUpdates));
		OnPropertyChanged(nameof(CanApplyUpdate));
	}

	/// <summary>
	/// Contacts the update source and sets UpdateAvailable and the status line from the returned
	/// manifest; a failed Result leaves UpdateAvailable as it was.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
	private async Task CheckForUpdatesAsync()
	{
		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var result = await desktopUpdateService.CheckForUpdatesResultAsync();
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return;
			}

			var manifest = result.Value;
			// Set before branching so that a no-update answer clears a stale true from an earlier
			// check.
			UpdateAvailable = manifest.IsUpdateAvailable;
			if (!manifest.IsUpdateAvailable)
			{
				UpdateStatus = $"You are on the latest version ({applicationInfo.Version}).";
				StatusMessage = UpdateStatus;
				return;
			}

			UpdateStatus = manifest.IsForced
				? $"Required update {manifest.TargetVersion} is available."
				: $"Update {manifest.TargetVersion} is available.";
			StatusMessage = UpdateStatus;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.CheckForUpdates");
		}
		finally
		{
			IsBusy = false;
			OnPropertyChanged(nameof(CanCheckForUpdates));
			OnPropertyChanged(nameof(CanApplyUpdate));
			CheckForUpdatesCommand.NotifyCanExecuteChanged();
			ApplyUpdateCommand.NotifyCanExecuteChanged();
		}
	}

	/// <summary>
	/// Reuses the cached manifest when it already offers an update; otherwise it checks again
	/// first, so applying works even when no check ran this session.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanApplyUpdate))]
	private async Task ApplyUpdateAsync()
	{
		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var manifest = desktopUpdateService.LastManifest;
			if (manifest is null || !manifest.IsUpdateAvailable)
			{
				var checkResult = await desktopUpdateService.CheckForUpdatesResultAsync();
				if (checkResult.IsFailure)
				{
					ErrorMessage = checkResult.Error.Message;
					return;
				}

				manifest = checkResult.Value;
			}

			// Reached both with a fresh check and with the cached manifest; clearing
			// UpdateAvailable disables the apply command once the finally block re-raises it.
			if (!manifest.IsUpdateAvailable)
			{
				StatusMessage = "No update is available to apply.";
				UpdateAvailable = false;
				return;
			}

			var applyResult = await desktopUpdateService.ApplyUpdateAsync(manifest);
			if (applyResult.IsFailure)
			{
				ErrorMessage = applyResult.Error.Message;
				return;
			}

			StatusMessage = "Installer started. The application will close to finish the update.";
			// Exit asks the WinForms message loops to end and then returns, so the finally block
			// below still runs.
			System.Windows.Forms.Application.Exit();
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.ApplyUpdate");
		}
		finally
		{
			IsBusy = false;
			OnPropertyChanged(nameof(CanCheckForUpdates));
			OnPropertyChanged(nameof(CanApplyUpdate));
			CheckForUpdatesCommand.NotifyCanExecuteChanged();
			ApplyUpdateCommand.NotifyCanExecuteChanged();
		}
	}

	/// <summary>
	/// Not gated by IsBusy; the message mirrors the value that was sent to the service.
	/// </summary>
	[RelayCommand]
	private async Task SaveAutoCheckPreferenceAsync()
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			await desktopUpdateService.SetAutoCheckEnabledAsync(CheckForUpdatesAutomatically);
			StatusMessage = CheckForUpdatesAutomatically
				? "Automatic update checks are on."
				: "Automatic update checks are off.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.SaveAutoCheck");
		}
	}

	/// <summary>
	/// Re-reads the launch options afterwards so the shortcut status line shows what the service
	/// reports, not what was asked for.
	/// </summary>
	[RelayCommand]
	private void CreateDesktopShortcut()
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			desktopShortcutService.CreateDesktopShortcut();
			RefreshLaunchOptions();
			StatusMessage = "Desktop shortcut created.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.CreateDesktopShortcut");
		}
	}

	[RelayCommand]
	private void SaveAutoStart()
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			// RefreshLaunchOptions reads auto-start back from the service, so the checkbox follows
			// the real state after the write.
			desktopShortcutService.SetAutoStart(StartOnWindowsSignIn);
			RefreshLaunchOptions();
			StatusMessage = StartOnWindowsSignIn
				? "FlowDesk will start when you sign in to Windows."
				: "Windows sign-in auto-start is off.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.SaveAutoStart");
		}
	}

	/// <summary>
	/// The stop call returns no Result, so only an exception counts as failure; the reload then
	/// updates the Enabled, Configured and status fields from storage.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanStopAutoSend))]
	private async Task StopAutoSendAsync()
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			await oneTimeSendWatchSettingsService.StopAutoSendAsync();
			await LoadWatchSettingsAsync();
			StatusMessage = "One-Time Send Auto Send is off.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.StopAutoSend");
		}
	}

	/// <summary>
	/// A failed Result shows its message and skips the reload, leaving the fields unchanged.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanResumeAutoSend))]
	private async Task ResumeAutoSendAsync()
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var result = await oneTimeSendWatchSettingsService.ResumeAutoSendAsync();
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return;
			}

			await LoadWatchSettingsAsync();
			StatusMessage = "One-Time Send Auto Send is on.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.ResumeAutoSend");
		}
	}

	[RelayCommand(CanExecute = nameof(CanSaveAutoSendFolder))]
	private async Task SaveAutoSendFolderAsync()
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			// The folder text is passed as typed; any checking of the path is left to the watch
			// settings service.
			var result = await oneTimeSendWatchSettingsService.UpdateWatchFolderAsync(AutoSendFolderPath);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return;
			}

			await LoadWatchSettingsAsync();
			StatusMessage = "One-Time Send watch folder updated.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.SaveAutoSendFolder");
		}
	}

	/// <summary>
	/// The Master and Renewal commands differ only in import mode, folder property and message; all
	/// six share the three helpers below.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanStopMasterAutoImport))]
	private async Task StopMasterAutoImportAsync()
		=> await StopImportWatchAsync(LicImportMode.Master, "Master Auto Import is off.");

	[RelayCommand(CanExecute = nameof(CanResumeMasterAutoImport))]
	private async Task ResumeMasterAutoImportAsync()
		=> await ResumeImportWatchAsync(LicImportMode.Master, "Master Auto Import is on.");

	[RelayCommand(CanExecute = nameof(CanSaveMasterAutoImportFolder))]
	private async Task SaveMasterAutoImportFolderAsync()
		=> await SaveImportWatchFolderAsync(LicImportMode.Master, MasterAutoImportFolderPath, "Master watch folder updated.");

	[RelayCommand(CanExecute = nameof(CanStopRenewalAutoImport))]
	private async Task StopRenewalAutoImportAsync()
		=> await StopImportWatchAsync(LicImportMode.Renewal, "Renewal Auto Import is off.");

	[RelayCommand(CanExecute = nameof(CanResumeRenewalAutoImport))]
	private async Task ResumeRenewalAutoImportAsync()
		=> await ResumeImportWatchAsync(LicImportMode.Renewal, "Renewal Auto Import is on.");

	[RelayCommand(CanExecute = nameof(CanSaveRenewalAutoImportFolder))]
	private async Task SaveRenewalAutoImportFolderAsync()
		=> await SaveImportWatchFolderAsync(LicImportMode.Renewal, RenewalAutoImportFolderPath, "Renewal watch folder updated.");

	/// <summary>
	/// Writes token, ids, documents root and, for CA modules, keywords in that order. A failure
	/// partway leaves the earlier writes in place. Then it refreshes the status lines without
	/// verifying the subscription.
	/// </summary>
	[RelayCommand]
	private async Task SaveAsync()
	{
		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			whatsAppConnectionService.SaveAccessToken(WhatsAppAccessToken);
			// Cleared right after the hand-off, so the token text does not stay in the view even
			// if a later step throws.
			WhatsAppAccessToken = string.Empty;
			await whatsAppConnectionService.SaveIdsAsync(WhatsAppPhoneNumberId, WhatsAppWabaId);
			await appSettingsStore.SetAsync(
				"WhatsAppApi.DocumentsRootFolder",
				NullIfEmpty(DocumentsRootFolder));

			// Keywords are only written for CA modules, matching the fields that are visible only
			// there.
			if (IsCaModule)
			{
				await appSettingsStore.SetAsync(
					"Ca.DocumentSubmittedKeywords",
					WhatsAppInboundKeywords.FormatSubmittedKeywords(
						WhatsAppInboundKeywords.ParseSubmittedKeywords(SubmittedKeywords)));
			}

			await RefreshConnectionStatusAsync();
			StatusMessage = "Settings saved.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.Save");
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Returns success as a bool for the caller; the path may be null and is passed unchanged, and
	/// the message shows the path the service reports it used.
	/// </summary>
	public async Task<bool> BackupDatabaseAsync(string? destinationFilePath)
	{
		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var result = await databaseBackupService.BackupAsync(destinationFilePath);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return false;
			}

			StatusMessage = $"Database backup saved to {result.Value}.";
			return true;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.BackupDatabase");
			return false;
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Returns success as a bool; on success it asks for a restart, because data already loaded
	/// elsewhere in the app is not reloaded here.
	/// </summary>
	public async Task<bool> RestoreDatabaseAsync(string? sourceFilePath)
	{
		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var result = await databaseBackupService.RestoreAsync(sourceFilePath);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return false;
			}

			StatusMessage = "Database restored. Restart the application to reload all local data.";
			return true;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.RestoreDatabase");
			return false;
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Saves the typed token and ids exactly as SaveAsync does, then asks the service to test and
	/// enable the connection.
	/// </summary>
	public async Task<bool> TestConnectionAsync()
	{
		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			whatsAppConnectionService.SaveAccessToken(WhatsAppAccessToken);
			WhatsAppAccessToken = string.Empty;
			await whatsAppConnectionService.SaveIdsAsync(WhatsAppPhoneNumberId, WhatsAppWabaId);
			var result = await whatsAppConnectionService.TestAndEnableAsync();
			// Refreshes with subscription verification before the result is checked, so the status
			// lines are current even when the test failed.
			await RefreshConnectionStatusAsync(verifySubscription: true);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				StatusMessage = "WhatsApp Business API connection failed.";
				return false;
			}

			StatusMessage = "WhatsApp Business API connection succeeded. Inbound documents are listening.";
			return true;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.TestWhatsApp");
			return false;
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Sets the status lines directly instead of re-reading them, and does not set IsBusy or clear
	/// StatusMessage before the call.
	/// </summary>
	public async Task DisconnectWhatsAppAsync()
	{
		ErrorMessage = null;
		try
		{
			await whatsAppConnectionService.DisconnectAsync();
			ConnectionStatus = "Status: Not connected";
			InboundStatus = "Inbound documents: not listening";
			StatusMessage = "WhatsApp Business API disconnected.";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.DisconnectWhatsApp");
		}
	}

	public async Task ConnectWithMetaAsync(IWin32Window owner)
	{
		ErrorMessage = null;
		try
		{
			// The owner window is passed on to the service for the interactive connect flow.
			var result = await whatsAppConnectionService.ConnectWithMetaAsync(owner);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return;
			}

			// A successful call that did not connect returns without any message.
			if (!result.Value.Connected)
			{
				return;
			}

			var status = await whatsAppConnectionService.GetStatusAsync();
			// Keeps the typed id when the service reports none.
			WhatsAppPhoneNumberId = status.PhoneNumberId ?? WhatsAppPhoneNumberId;
			WhatsAppWabaId = status.WabaId ?? WhatsAppWabaId;
			await RefreshConnectionStatusAsync(verifySubscription: true);
			// A non-blank warning from the connect flow replaces the listening sentence in the
			// success message.
			StatusMessage = string.IsNullOrWhiteSpace(result.Value.Warning)
				? "WhatsApp Business connected. Inbound documents are listening."
				: $"WhatsApp Business connected. {result.Value.Warning}";
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.ConnectMeta");
		}
	}

	/// <summary>
	/// Shared by Master and Renewal. The stop call returns no Result, so only an exception is
	/// reported; the shared context label does not say which mode failed.
	/// </summary>
	private async Task StopImportWatchAsync(LicImportMode mode, string successMessage)
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			await importWatchSettingsService.StopAutoImportAsync(mode);
			await LoadWatchSettingsAsync();
			StatusMessage = successMessage;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.StopAutoImport");
		}
	}

	/// <summary>
	/// Shared by Master and Renewal; a failed Result shows its message and skips the reload.
	/// </summary>
	private async Task ResumeImportWatchAsync(LicImportMode mode, string successMessage)
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var result = await importWatchSettingsService.ResumeAutoImportAsync(mode);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return;
			}

			await LoadWatchSettingsAsync();
			StatusMessage = successMessage;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.ResumeAutoImport");
		}
	}

	/// <summary>
	/// Shared by Master and Renewal; receives the matching folder property's current text.
	/// </summary>
	private async Task SaveImportWatchFolderAsync(LicImportMode mode, string folderPath, string successMessage)
	{
		ErrorMessage = null;
		StatusMessage = null;
		try
		{
			var result = await importWatchSettingsService.UpdateWatchFolderAsync(mode, folderPath);
			if (result.IsFailure)
			{
				ErrorMessage = result.Error.Message;
				return;
			}

			await LoadWatchSettingsAsync();
			StatusMessage = successMessage;
		}
		catch (Exception ex)
		{
			ErrorMessage = exceptionManager.Handle(ex, "SystemSettings.SaveAutoImportFolder");
		}
	}

	/// <summary>
	/// Reloads all three watches on every call, so one command refreshes the state of every
	/// automation section.
	/// </summary>
	private async Task LoadWatchSettingsAsync()
	{
		var auto = await oneTimeSendWatchSettingsService.GetAsync();
		AutoSendEnabled = auto.AutoSendEnabled;
		AutoSendConfigured = auto.IsConfigured;
		AutoSendFolderPath = auto.WatchFolderPath ?? string.Empty;
		AutoSendChannelSummary = auto.ChannelSummary;
		// Uses the service's own IsConfigured flag, whereas the import watches work out
		// "configured" in ApplyImportWatch. Example: configured, enabled and a summary of "Email"
		// gives "One-Time Send Auto Send: ON (Email)".
		AutoSendStatus = !auto.IsConfigured
			? "One-Time Send Auto Send: not configured"
			: auto.AutoSendEnabled
				? $"One-Time Send Auto Send: ON ({auto.ChannelSummary})"
				: $"One-Time Send Auto Send: OFF ({auto.ChannelSummary})";

		var master = await importWatchSettingsService.GetAsync(LicImportMode.Master);
		ApplyImportWatch(master, "Master",
			enabled => MasterAutoImportEnabled = enabled,
			configured => MasterAutoImportConfigured = configured,
			folder => MasterAutoImportFolderPath = folder,
			status => MasterAutoImportStatus = status);

		var renewal = await importWatchSettingsService.GetAsync(LicImportMode.Renewal);
		ApplyImportWatch(renewal, "Renewal",
			enabled => RenewalAutoImportEnabled = enabled,
			configured => RenewalAutoImportConfigured = configured,
			folder => RenewalAutoImportFolderPath = folder,
			status => RenewalAutoImportStatus = status);
	}

	/// <summary>
	/// Setters are passed as lambdas so one static method can fill either the Master or the Renewal
	/// properties under the given label.
	/// </summary>
	private static void ApplyImportWatch(
		ImportWatchSettingsDto settings,
		string label,
		Action<bool> setEnabled,
		Action<bool> setConfigured,
		Action<string> setFolder,
		Action<string> setStatus)
	{
		// Configured needs a non-blank folder and at least one persisted header. Example: a folder
		// with zero headers and AutoImportEnabled true gives "not configured", yet Enabled stays
		// true, so stop is offered and resume is not.
		var configured = !string.IsNullOrWhiteSpace(settings.WatchFolderPath) &&
			settings.PersistedHeaders.Count > 0;
		setEnabled(settings.AutoImportEnabled);
		setConfigured(configured);
		setFolder(settings.WatchFolderPath ?? string.Empty);
		setStatus(!configured
			? $"{label} Auto Import: not configured"
			: settings.AutoImportEnabled
				? $"{label} Auto Import: ON"
				: $"{label} Auto Import: OFF");
	}

	/// <summary>
	/// Raises all nine watch Can* properties and then the matching commands' CanExecute, because
	/// the watch commands have no automatic CanExecute notification.
	/// </summary>
	private void NotifyWatchCommandStates()
	{
		OnPropertyChanged(nameof(CanStopAutoSend));
		OnPropertyChanged(nameof(CanResumeAutoSend));
		OnPropertyChanged(nameof(CanSaveAutoSendFolder));
		OnPropertyChanged(nameof(CanStopMasterAutoImport));
		OnPropertyChanged(nameof(CanResumeMasterAutoImport));
		OnPropertyChanged(nameof(CanSaveMasterAutoImportFolder));
		OnPropertyChanged(nameof(CanStopRenewalAutoImport));
		OnPropertyChanged(nameof(CanResumeRenewalAutoImport));
		OnPropertyChanged(nameof(CanSaveRenewalAutoImportFolder));
		StopAutoSendCommand.NotifyCanExecuteChanged();
		ResumeAutoSendCommand.NotifyCanExecuteChanged();
		SaveAutoSendFolderCommand.NotifyCanExecuteChanged();
		StopMasterAutoImportCommand.NotifyCanExecuteChanged();
		ResumeMasterAutoImportCommand.NotifyCanExecuteChanged();
		SaveMasterAutoImportFolderCommand.NotifyCanExecuteChanged();
		StopRenewalAutoImportCommand.NotifyCanExecuteChanged();
		ResumeRenewalAutoImportCommand.NotifyCanExecuteChanged();
		SaveRenewalAutoImportFolderCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// The inbound line has three outcomes. No token gives "not listening". A token without
	/// verification gives "credentials stored". With verification, IsWabaSubscribed picks
	/// "listening" or "not subscribed".
	/// </summary>
	private async Task RefreshConnectionStatusAsync(bool verifySubscription = false)
	{
		// The flag is passed to the service, and the subscription result is only read when it is
		// true.
		var status = await whatsAppConnectionService.GetStatusAsync(verifySubscription);
		ConnectionStatus = status.HasAccessToken ? "Status: Access token stored" : "Status: Not connected";
		if (!status.HasAccessToken)
		{
			InboundStatus = "Inbound documents: not listening";
			return;
		}

		if (!verifySubscription)
		{
			InboundStatus = "Inbound documents: credentials stored (use Test connection to verify)";
			return;
		}

		InboundStatus = status.IsWabaSubscribed
			? "Inbound documents: listening"
			: "Inbound documents: not subscribed (use Test connection or Connect with Meta)";
	}

	/// <summary>
	/// Reads both launch options from the service, so the checkbox and status line follow the
	/// machine's current state.
	/// </summary>
	private void RefreshLaunchOptions()
	{
		StartOnWindowsSignIn = desktopShortcutService.IsAutoStartEnabled();
		DesktopShortcutStatus = desktopShortcutService.DesktopShortcutExists()
			? "Desktop shortcut: present"
			: "Desktop shortcut: not created";
	}

	/// <summary>
	/// Example: "   " becomes null, and "  docs  " becomes "docs".
	/// </summary>
	private static string? NullIfEmpty(string? value) =>
		string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
