/*
 * Entry point for the desktop app. A second launch only signals the running instance and exits.
 * Otherwise it installs global exception handlers, builds the host and runs a message loop that
 * starts with a splash form. Once the splash is shown, the startup pipeline applies database
 * migrations, starts the host, wires navigation into the main form, runs startup routing and then
 * replaces the splash with the main form. When the loop ends, the hosted services get up to 10
 * seconds to stop before the host is disposed.
 */
using SELSAREN.Desktop.Branding;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Constants;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop;

internal static class Program
{
    /// <summary>
    /// Null until the host is built, so TryHandleUnhandled does nothing for exceptions raised
    /// before that.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>
    /// After 3 minutes the migration token is cancelled, and the resulting exception is reported as
    /// a database setup failure.
    /// </summary>
    private static readonly TimeSpan MigrationTimeout = TimeSpan.FromMinutes(3);

    [STAThread]
    private static void Main()
    {
        // Because of the using, the guard stays alive for the whole run of Main, including the
        // message loop.
        using var singleInstance = new SingleInstanceGuard();
        if (!singleInstance.IsPrimaryInstance)
        {
            singleInstance.NotifyExistingInstance();
            return;
        }

        ApplicationConfiguration.Initialize();
        // With CatchException, UI-thread exceptions go to the ThreadException handler instead of
        // ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, args) => TryHandleUnhandled(args.Exception, "ThreadException");
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Thrown objects that are not Exception instances are ignored here.
            if (args.ExceptionObject is Exception exception)
            {
                TryHandleUnhandled(exception, "Unhandled");
            }
        };

        var host = AppHost.Create();
        Services = host.Services;

        var splash = new StartupSplashForm();
        // The first control installed the WinForms context; work from background threads
        // (heartbeat, watchers) is marshalled through it.
        WinFormsUiThread.SetContext(SynchronizationContext.Current!);
        // The splash is the context's main form at first; its close would end the message loop
        // unless MainForm is swapped first.
        var appContext = new ApplicationContext(splash);

        // Startup work begins only once the splash is shown, so the splash can paint first.
        splash.Shown += (_, _) => _ = RunStartupPipelineAsync(host, splash, appContext, singleInstance);

        Application.Run(appContext);

        // The hosted services (heartbeat, queue, watchers) are stopped before the process ends;
        // otherwise exit waits on them.
        host.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        // Disposal follows StopAsync, so services have already been stopped when they are
        // disposed.
        host.Dispose();
    }

    private static async Task RunStartupPipelineAsync(
        IHost host,
        StartupSplashForm splash,
        ApplicationContext appContext,
        SingleInstanceGuard singleInstance)
    {
        try
        {
            splash.EnsurePainted();

            var connectionString = DesktopSqliteConnection.ResolveFromConfiguration(
                host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>());
            var logger = host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger("DesktopDatabaseMigrator");

            try
            {
                using var migrationCts = new CancellationTokenSource(MigrationTimeout);
                await DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(
                    connectionString,
                    logger,
                    migrationCts.Token);
            }
            catch (Exception ex)
            {
                // A wrapped error shows its inner message when there is one, which is usually the
                // more specific database error.
                ShowStartupFailure(splash, appContext, "Database setup failed", ex.InnerException?.Message ?? ex.Message);
                return;
            }

            splash.SetStatus("Restoring session.");

            // Hosted services start only after migrations have succeeded, so they find the schema
            // up to date.
            host.Start();

            var mainForm = host.Services.GetRequiredService<MainForm>();
            var navigation = host.Services.GetRequiredService<INavigationService>();
            // Navigation needs the content panel before any NavigateTo call, including those made
            // during startup routing.
            navigation.Initialize(mainForm.ContentHost);

            var startup = host.Services.GetRequiredService<IAppStartupService>();
            var startupLog = host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger("Startup");
            // RunStartupAsync catches and logs its own errors, so a routing failure still lets the
            // main form open.
            await RunStartupAsync(startup, navigation, startupLog);

            // If startup routing chose no view, the login view is the fallback.
            if (navigation.CurrentViewType is null)
            {
                navigation.NavigateTo<LoginView>();
            }

            // Activation requests from a second launch arrive only after the main form exists;
            // they are marshalled to the UI thread with BeginInvoke and dropped if the form is
            // gone.
            singleInstance.BeginListeningForActivation(
                () =>
                {
                    if (mainForm.IsDisposed || !mainForm.IsHandleCreated)
                    {
                        return;
                    }

                    mainForm.BeginInvoke(new Action(mainForm.ActivateExistingInstance));
                });

            // The context's main form is switched before the splash closes, so closing the splash
            // does not end Application.Run.
            appContext.MainForm = mainForm;
            mainForm.Show();
            splash.Close();
        }
        catch (Exception ex)
        {
            // Reports to the exception manager first, then tells the user and ends the message
            // loop.
            TryHandleUnhandled(ex, "Startup");
            ShowStartupFailure(splash, appContext, "FlowDesk failed to start", ex.Message);
        }
    }

    private static async Task RunStartupAsync(
        IAppStartupService startup,
        INavigationService navigation,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            logger.LogInformation("Running application startup routing.");
            await startup.InitializeAsync();
            logger.LogInformation("Application startup routing finished. Active view: {View}.",
                navigation.CurrentViewType?.Name ?? "(none)");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Application startup routing failed.");
            TryHandleUnhandled(ex, "Startup");
            // Startup routing may fail before any page is shown; in that case the login view is
            // shown so the window is not empty.
            if (navigation.CurrentViewType is null)
            {
                navigation.NavigateTo<LoginView>();
            }
        }
    }

    private static void ShowStartupFailure(
        StartupSplashForm splash,
        ApplicationContext appContext,
        string title,
        string details)
    {
        if (!splash.IsDisposed)
        {
            splash.Hide();
        }

        MessageBox.Show(
            $"{title}:\n\n{details}\n\nClose any other {ProductBrand.ShortName} window and try again.",
            ProductBrand.ShortName,
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        // ExitThread makes Application.Run return, after which Main stops and disposes the host.
        appContext.ExitThread();
    }

    private static void TryHandleUnhandled(Exception exception, string source)
    {
        // GetService returns null when the manager is not registered, and Services is null before
        // the host exists, so both cases are no-ops.
        var manager = Services?.GetService<IExceptionManager>();
        manager?.Handle(exception, source);
    }
}
