/*
 * Builds the application's generic host. Before the host exists, it migrates legacy profiles,
 * resolves the runtime profile, reads configuration once on its own to pick the Serilog minimum
 * level, and starts a daily rolling file logger. The host then rebuilds configuration from the
 * same sources and registers options, two SQLite-backed EF Core registrations, the service graph,
 * views and view models, platform API HTTP clients and background services. ApplyAppConfiguration
 * is shared by both configuration passes so they see identical sources.
 * CreateLocalDevelopmentHandler gives each platform client a certificate check that is relaxed for
 * loopback hosts.
 */
using System.Net.Http;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.Providers;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.Database;
using SELSAREN.Desktop.Services.Documents;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Desktop.Services.Ops;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.Update;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Shared.Abstractions.System;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Desktop.Services.Import.Readers;
using SELSAREN.Desktop.Services.Export;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Validation;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Abstractions.Communication;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Abstractions.Update;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Runtime;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using Serilog;
using Serilog.Events;

namespace SELSAREN.Desktop;

internal static class AppHost
{
    public static IHost Create()
    {
        // Runs first, ahead of profile resolution, configuration and logging, so no file logger is
        // configured yet while it runs.
        LegacyProfileMigrator.MigrateAllIfNeeded();
        var profile = DesktopRuntimeProfile.Resolve();
        // The data folder must exist before the local settings file is looked up in it through a
        // PhysicalFileProvider. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(profile.DataFolder);

        // A standalone configuration pass is needed because the logger is created before the host
        // and its configuration exist.
        var configuration = BuildAppConfiguration(profile);
        // A missing section, a missing value or unparseable text all fall back to Information. The
        // level is read only once here, so later edits to the reloadable settings files do not
        // change it.
        var minimumLevel = ResolveMinimumLevel(
            configuration.GetSection("SerilogOptions").Get<SerilogOptions>()?.MinimumLevel);

        // UseSerilog() below picks up this static logger, so host and application logs share one
        // file sink. Files roll daily and only the newest 31 are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .WriteTo.File(
                path: profile.LogFilePath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        return Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureAppConfiguration((_, configurationBuilder) =>
            {
                // Keep deterministic source order: bundled defaults, local overrides, then environment variables.
                configurationBuilder.Sources.Clear();
                // Reapplies exactly the sources used by BuildAppConfiguration, so
                // context.Configuration below matches the configuration the log level was read
                // from.
                ApplyAppConfiguration(configurationBuilder, profile);
            })
            .ConfigureServices((context, services) =>
            {
                // The profile resolved before the host is shared as one instance with every
                // service that depends on it.
                services.AddSingleton(profile);

                // Options
                services.Configure<SerilogOptions>(context.Configuration.GetSection("SerilogOptions"));
                // Each options type binds lazily from its section; a section that is absent leaves
                // the options at their default values.
                services.Configure<PlatformApiOptions>(context.Configuration.GetSection("PlatformApi"));
                services.Configure<HeartbeatOptions>(context.Configuration.GetSection("Heartbeat"));
                services.Configure<CommunicationQueueOptions>(context.Configuration.GetSection("CommunicationQueue"));
                services.Configure<WhatsAppDesktopOptions>(context.Configuration.GetSection("WhatsAppDesktop"));
                services.Configure<WhatsAppApiOptions>(context.Configuration.GetSection("WhatsAppApi"));
                // Resolved once and used by both EF Core registrations below, so the factory and
                // the scoped context point at the same SQLite database.
                var connectionString = DesktopSqliteConnection.ResolveFromConfiguration(context.Configuration, profile);

                // The singleton factory lets singleton services create their own short-lived
                // contexts, since they cannot hold the scoped DbContext registered next.
                services.AddDbContextFactory<DesktopDbContext>(options =>
                {
                    options.UseSqlite(connectionString, sqlite =>
                    {
                        // Two minutes converts to 120 seconds, the integer command timeout SQLite
                        // commands receive.
                        sqlite.CommandTimeout((int)TimeSpan.FromMinutes(2).TotalSeconds);
                    });
                }, ServiceLifetime.Singleton);

                // Scoped context with the same connection string and 120-second timeout, for
                // consumers resolved inside a scope.
                services.AddDbContext<DesktopDbContext>(options =>
                {
                    options.UseSqlite(connectionString, sqlite =>
                    {
                        sqlite.CommandTimeout((int)TimeSpan.FromMinutes(2).TotalSeconds);
                    });
                });

                // Built through a factory because its constructor takes a value from the profile
                // rather than injected services.
                services.AddSingleton<ISecureTokenStore>(_ => new SecureTokenStore(profile.CredentialResourceName));
                services.AddSingleton<IWhatsAppApiCredentialStore, WhatsAppApiCredentialStore>();
                services.AddSingleton<IExceptionManager, ExceptionManager>();
                services.AddSingleton<IUiDispatcher, WinFormsUiDispatcher>();
                services.AddSingleton<INavigationService, NavigationService>();

                services.AddSingleton<ISessionService, SessionService>();
                services.AddSingleton<IAppStartupService, AppStartupService>();
                services.AddSingleton<IApplicationInfo, DesktopApplicationInfo>();
                services.AddSingleton<IMachineIdentityStore>(_ => new MachineIdentityStore());
                services.AddSingleton<IDeviceIdentityProvider, DeviceIdentityProvider>();
                // Forwards to the LicensingService singleton registered further down. Registration
                // order does not matter because this factory runs only on first resolve, and
                // ILicenseService and ILicensingService share that one instance.
                services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicensingService>());
                services.AddSingleton<IAppSettingsStore, AppSettingsStore>();
                services.AddSingleton<ILocalDeviceStateStore, LocalDeviceStateStore>();
                services.AddSingleton<IAuthenticationService, AuthenticationService>();

                services.AddSingleton<LicensingService>();
                services.AddSingleton<ILicensingService>(sp => sp.GetRequiredService<LicensingService>());
                services.AddSingleton<IDeviceRegistrationService, DeviceRegistrationService>();
                services.AddSingleton<ICatalogSyncService, CatalogSyncService>();
                services.AddSingleton<ICatalogUploadService, CatalogUploadService>();
                services.AddSingleton<IModuleUiVocabulary, ModuleUiVocabularyService>();
                services.AddSingleton<IFilingTypeCatalog, FilingTypeCatalogService>();
                services.AddSingleton<ICustomerService, CustomerService>();
                services.AddSingleton<IWorkItemService, WorkItemService>();
                services.AddSingleton<IWorkItemDocumentService, WorkItemDocumentService>();
                services.AddSingleton<IReminderEngine, ReminderEngine>();
                services.AddSingleton<IProcessLauncher, ProcessLauncher>();
                // The fully qualified name selects the Shared.Abstractions interface for this
                // registration.
                services.AddSingleton<SELSAREN.Shared.Abstractions.Communication.ITemplateRenderer, TemplateRenderer>();
                services.AddSingleton<IHumanRandom, SharedHumanRandom>();
                services.AddSingleton<IAsyncDelay, TaskAsyncDelay>();
                services.AddSingleton<ISystemPowerService, Win32SystemPowerService>();
                services.AddSingleton<IHumanTimingCalculator, HumanTimingCalculator>();
                services.AddSingleton<IWhatsAppDesktopUiAutomation, Win32WhatsAppDesktopUiAutomation>();
                services.AddSingleton<IWhatsAppContactCoordinator, WhatsAppContactCoordinator>();
                services.AddSingleton<IWhatsAppSendPacingService, WhatsAppSendPacingService>();
                services.AddSingleton<IWhatsAppDesktopSessionGate, WhatsAppDesktopSessionGate>();
                // Registered by concrete type so the ProviderManager factory below can request it
                // directly.
                services.AddSingleton<WhatsAppDesktopProvider>();
                // AddHttpClient<T> registers a transient typed client with a factory-managed
                // HttpClient; the named WhatsApp.Graph client is obtained from IHttpClientFactory
                // by that name.
                services.AddHttpClient<WhatsAppApiProvider>();
                services.AddHttpClient("WhatsApp.Graph");
                services.AddSingleton<WhatsAppInboundMessageProcessor>();
                services.AddSingleton<WhatsAppInboundSetupService>();
                // Providers are keyed by the enum member names WhatsAppDesktop and WhatsAppApi.
                // The WhatsAppApiProvider captured here lives as long as this singleton, even
                // though its typed-client registration is transient.
                services.AddSingleton<IProviderManager>(sp =>
                {
                    var whatsApp = sp.GetRequiredService<WhatsAppDesktopProvider>();
                    var whatsAppApi = sp.GetRequiredService<WhatsAppApiProvider>();
                    return ProviderManager.FromProviders([
                        (CommunicationProvider.WhatsAppDesktop.ToString(), whatsApp),
                        (CommunicationProvider.WhatsAppApi.ToString(), whatsAppApi)
                    ]);
                });
                services.AddSingleton<ICommunicationQueueProcessor, CommunicationQueueProcessor>();
                services.AddSingleton<IMessageStatsService, MessageStatsService>();
                services.AddSingleton<IUpcomingReminderQuery, UpcomingReminderQuery>();
                services.AddSingleton<IOpsHealthService, OpsHealthService>();
                services.AddSingleton<LicColumnMapper>();
                // Two implementations of one interface: IEnumerable<ISpreadsheetReader> yields
                // both, CSV first, while a single ISpreadsheetReader resolves to the last
                // registration, the Excel reader.
                services.AddSingleton<ISpreadsheetReader, CsvSpreadsheetReader>();
                services.AddSingleton<ISpreadsheetReader, ExcelSpreadsheetReader>();
                services.AddSingleton<ILicImportService, LicImportService>();
                services.AddSingleton<IImportWatchSettingsService, ImportWatchSettingsService>();
                services.AddSingleton<IGenericExportService, GenericExportService>();
                services.AddSingleton<IWorkflowCatalogService, WorkflowCatalogService>();
                services.AddSingleton<IWhatsAppTemplateRepositoryService, WhatsAppTemplateRepositoryService>();
                services.AddSingleton<ITemplateSubmitPrompt, WinFormsTemplateSubmitPrompt>();
                services.AddSingleton<IWorkflowLogService, WorkflowLogService>();
                services.AddSingleton<IWorkflowTestService, WorkflowTestService>();
                services.AddSingleton<IOneTimeSendTemplateService, OneTimeSendTemplateService>();
                services.AddSingleton<IOneTimeSendWatchSettingsService, OneTimeSendWatchSettingsService>();
                services.AddSingleton<IOneTimeSendSettingsService, OneTimeSendSettingsService>();
                services.AddSingleton<IWhatsAppApiAdHocCatalog, WhatsAppApiAdHocCatalogService>();
                services.AddSingleton<IWhatsAppConnectionService, WhatsAppConnectionService>();
                services.AddSingleton<IWhatsAppApiOnboardingService, WhatsAppApiOnboardingService>();
                services.AddSingleton<ICaSetupOrchestrator, CaSetupOrchestrator>();
                services.AddSingleton<IAdHocSendService, AdHocSendService>();
                services.AddSingleton<IDesktopDatabaseBackupService, DesktopDatabaseBackupService>();
                services.AddSingleton<IDesktopShortcutService, DesktopShortcutService>();
                services.AddSingleton<IDesktopUpdateService, DesktopUpdateService>();
                // IUpdateService is an alias, so both interfaces reach the same
                // DesktopUpdateService singleton.
                services.AddSingleton<IUpdateService>(sp => sp.GetRequiredService<IDesktopUpdateService>());
                // Hosted services are started by the host in registration order, so these folder
                // watchers start before the heartbeat, queue and poller services added at the end.
                services.AddHostedService<OneTimeSendFolderWatcherService>();
                services.AddHostedService<ImportFolderWatcherService>();

                // Scans the assembly containing the login validator and registers every
                // FluentValidation validator found there.
                services.AddValidatorsFromAssemblyContaining<LoginViewModelValidator>();

                // Transient registrations give each resolve a fresh view model, so reopening a
                // screen does not reuse earlier state.
                services.AddTransient<LoginViewModel>();
                services.AddTransient<VerifyEmailViewModel>();
                services.AddTransient<ForgotPasswordViewModel>();
                services.AddTransient<ResetPasswordViewModel>();
                services.AddTransient<LicenseActivationViewModel>();
                services.AddTransient<HomeViewModel>();
                services.AddTransient<DashboardViewModel>();
                services.AddTransient<AppShellViewModel>();
                services.AddTransient<CustomersViewModel>();
                services.AddTransient<CustomerDetailViewModel>();
                services.AddTransient<WorkItemsViewModel>();
                services.AddTransient<WorkItemDetailViewModel>();
                services.AddTransient<WorkflowsViewModel>();
                services.AddTransient<FilingTypesViewModel>();
                services.AddTransient<FilingTypeDetailViewModel>();
                services.AddTransient<TemplatesViewModel>();
                services.AddTransient<WorkflowDetailViewModel>();
                services.AddTransient<WorkflowLogsViewModel>();
                services.AddTransient<SELSAREN.Desktop.ViewModels.AdHocSendsViewModel>();
                services.AddTransient<SELSAREN.Desktop.ViewModels.AdHocComposeViewModel>();
                services.AddTransient<SystemSettingsViewModel>();
                services.AddTransient<ImportViewModel>();
                services.AddTransient<WhatsAppApiOnboardingViewModel>();
                services.AddTransient<CaSetupViewModel>();
                services.AddTransient<NewFilingTypeWizardViewModel>();

                services.AddTransient<LoginView>();
                services.AddTransient<VerifyEmailView>();
                services.AddTransient<ForgotPasswordView>();
                services.AddTransient<ResetPasswordView>();
                services.AddTransient<LicenseActivationView>();
                services.AddTransient<HomeView>();
                services.AddTransient<DashboardView>();
                services.AddTransient<AppShellView>();
                services.AddTransient<CustomersView>();
                services.AddTransient<CustomerDetailView>();
                services.AddTransient<WorkItemsView>();
                services.AddTransient<WorkItemDetailView>();
                services.AddTransient<WorkflowsView>();
                services.AddTransient<FilingTypesView>();
                services.AddTransient<FilingTypeDetailView>();
                services.AddTransient<TemplatesView>();
                services.AddTransient<WorkflowDetailView>();
                services.AddTransient<WorkflowLogsView>();
                services.AddTransient<SELSAREN.Desktop.Views.AdHocSendsView>();
                services.AddTransient<SELSAREN.Desktop.Views.AdHocComposeView>();
                services.AddTransient<SystemSettingsView>();
                services.AddTransient<ImportView>();
                services.AddTransient<WhatsAppApiOnboardingView>();
                services.AddTransient<CaSetupView>();
                services.AddTransient<NewFilingTypeWizardView>();

                // A single MainForm lives for the application's lifetime, unlike the transient
                // views.
                services.AddSingleton<MainForm>();

                // Delegating handlers used in IHttpClientFactory pipelines must be transient,
                // because the factory builds a new handler chain whenever it recycles handlers.
                services.AddTransient<BearerTokenHandler>();

                var apiOptions = context.Configuration.GetSection("PlatformApi");
                // Without a BaseUrl in any configuration source, falls back to a local development
                // address.
                var platformBaseUrl = apiOptions["BaseUrl"] ?? "https://localhost:7146";
                // Normalizes to exactly one trailing slash so relative request paths append to the
                // base path. A base ending in /api resolves devices to /api/devices, while without
                // the slash the last segment would be replaced, giving /devices.
                var platformBaseAddress = new Uri(platformBaseUrl.TrimEnd('/') + "/");

                // This named client has no BearerTokenHandler, so its requests go out without that
                // handler's processing.
                CreateLocalDevelopmentHandler(services.AddHttpClient("PlatformApi.Anonymous", client =>
                {
                    client.BaseAddress = platformBaseAddress;
                    client.Timeout = TimeSpan.FromSeconds(30);
                }));

                // Typed PlatformApiClient with a 30-second timeout; BearerTokenHandler is chained
                // after the primary handler is replaced, which is why
                // CreateLocalDevelopmentHandler returns the builder.
                CreateLocalDevelopmentHandler(services.AddHttpClient<PlatformApiClient>(client =>
                {
                    client.BaseAddress = platformBaseAddress;
                    client.Timeout = TimeSpan.FromSeconds(30);
                }))
                .AddHttpMessageHandler<BearerTokenHandler>();

                // Same base address and bearer handler as the typed client, but a 30-minute
                // timeout for long-running requests.
                CreateLocalDevelopmentHandler(services.AddHttpClient("PlatformApi.Download", client =>
                {
                    client.BaseAddress = platformBaseAddress;
                    client.Timeout = TimeSpan.FromMinutes(30);
                }))
                .AddHttpMessageHandler<BearerTokenHandler>();

                // The typed client configuration applies when the poller is resolved, including
                // when the AddHostedService call at the end resolves it.
                CreateLocalDevelopmentHandler(services.AddHttpClient<WhatsAppInboundPoller>(client =>
                {
                    client.BaseAddress = platformBaseAddress;
                    client.Timeout = TimeSpan.FromSeconds(30);
                }))
                .AddHttpMessageHandler<BearerTokenHandler>();

                // A dialog typed client is transient, so each resolve gets a new dialog with its
                // own configured HttpClient.
                CreateLocalDevelopmentHandler(services.AddHttpClient<WhatsAppEmbeddedSignupDialog>(client =>
                {
                    client.BaseAddress = platformBaseAddress;
                    client.Timeout = TimeSpan.FromSeconds(30);
                }))
                .AddHttpMessageHandler<BearerTokenHandler>();

                // Registered as a singleton first so the controller interface and the hosted
                // service resolve the same instance. AddHostedService<T> alone would create a
                // separate instance the controller could not reach.
                services.AddSingleton<DeviceHeartbeatBackgroundService>();
                services.AddSingleton<IHeartbeatController>(sp => sp.GetRequiredService<DeviceHeartbeatBackgroundService>());
                services.AddHostedService(sp => sp.GetRequiredService<DeviceHeartbeatBackgroundService>());
                services.AddHostedService<CommunicationQueueBackgroundService>();
                // Hosted services are resolved once when the host starts, so this transient typed
                // client yields one long-lived poller instance.
                services.AddHostedService(sp => sp.GetRequiredService<WhatsAppInboundPoller>());
            })
            .Build();
    }

    /// <summary>
    /// Builds a configuration outside the host from the same sources the host uses, for settings
    /// needed before the host exists.
    /// </summary>
    private static IConfiguration BuildAppConfiguration(DesktopRuntimeProfile profile)
    {
        var configuration = new ConfigurationBuilder();
        ApplyAppConfiguration(configuration, profile);
        return configuration.Build();
    }

    /// <summary>
    /// Later sources override earlier ones for the same key. Environment variables beat
    /// appsettings.local.json from the data folder, which beats appsettings.json beside the
    /// executable. A missing appsettings.json makes Build throw, while the local file may be
    /// absent; both JSON files reload on change.
    /// </summary>
    private static void ApplyAppConfiguration(IConfigurationBuilder configuration, DesktopRuntimeProfile profile)
    {
        configuration
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddJsonFile(
                provider: new PhysicalFileProvider(profile.DataFolder),
                path: "appsettings.local.json",
                optional: true,
                reloadOnChange: true)
            .AddEnvironmentVariables();
    }

    /// <summary>
    /// Parsing ignores case, so warning gives Warning. Enum.TryParse also accepts numeric text, so
    /// 3 gives Warning. Null, empty or unknown text gives Information.
    /// </summary>
    private static LogEventLevel ResolveMinimumLevel(string? configuredLevel)
    {
        return Enum.TryParse(configuredLevel, ignoreCase: true, out LogEventLevel parsedLevel)
            ? parsedLevel
            : LogEventLevel.Information;
    }

    /// <summary>
    /// Replaces the primary handler of the given client builder and returns the same builder so
    /// callers can keep chaining message handlers.
    /// </summary>
    internal static IHttpClientBuilder CreateLocalDevelopmentHandler(IHttpClientBuilder builder)
    {
        return builder.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, _, _, errors) =>
            {
                // A certificate that passes normal validation is accepted for any host.
                if (errors == System.Net.Security.SslPolicyErrors.None)
                {
                    return true;
                }

                var host = message.RequestUri?.Host;
                return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
            }
        });
    }
}
