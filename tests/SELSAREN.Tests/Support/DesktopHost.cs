using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SELSAREN.Desktop;
using SELSAREN.Desktop.Infrastructure.Persistence;

namespace SELSAREN.Tests.Support;

/// <summary>
/// The program as AppHost joins it, with its own profile folder (Mono reads LocalApplicationData
/// from XDG_DATA_HOME) and its own platform/Graph stand-in process on a free loopback port. Job
/// tests run through it so they exercise the real registrations; they share process-wide
/// environment variables, hence the one non-parallel collection below.
/// </summary>
public sealed class DesktopHost : IDisposable
{
    private readonly Process _platform;

    /// <summary>
    /// The binding helpers Program's start-up settings register once before any view exists (the
    /// visual-style calls there may only run before the first window, which other tests create).
    /// </summary>
    static DesktopHost()
    {
        FrameworkExtensions.RegisterPlaceholderTextBinding();
        PropertyChangedBinding.Register();
    }

    public DesktopHost()
    {
        Root = Path.Combine(Path.GetTempPath(), "flowdesk-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));

        var port = FreePort();
        ApiBase = $"http://127.0.0.1:{port}";
        _platform = StartPlatform(port);
        Environment.SetEnvironmentVariable("PlatformApi__BaseUrl", ApiBase);
        Environment.SetEnvironmentVariable("WhatsAppApi__GraphBaseUrl", ApiBase + "/graph");

        Host = AppHost.Create();
        var connectionString = DesktopSqliteConnection.ResolveFromConfiguration(Services.GetRequiredService<IConfiguration>());
        DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString).GetAwaiter().GetResult();
    }

    public string Root { get; }

    /// <summary>Base address of the platform stand-in; its Graph part is under /graph.</summary>
    public string ApiBase { get; }

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A client for the stand-in's own /stub controls (outbox, revoke, recorded messages).</summary>
    public HttpClient Stub() => new() { BaseAddress = new Uri(ApiBase + "/") };

    /// <summary>
    /// One STA thread with a WinForms message loop for the whole test run, as the program has one
    /// UI thread: Mono's WindowsFormsSynchronizationContext posts through a control made on the
    /// first thread that used it, so a second UI thread would never see its continuations.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiContext = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            ready.SetResult(new WindowsFormsSynchronizationContext());
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>
    /// Runs a test body on the UI thread, so navigation and view models behave as they do in the
    /// program, and waits for it.
    /// </summary>
    public static void RunOnUiThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        var context = UiContext.Value;
        context.Post(async _ =>
        {
            SynchronizationContext.SetSynchronizationContext(context);
            SELSAREN.Desktop.Views.WinFormsUiThread.SetContext(context);
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
            finally
            {
                SELSAREN.Desktop.Views.WinFormsUiThread.ResetContext();
            }
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Host.Dispose();
        if (!_platform.HasExited)
        {
            _platform.Kill();
        }

        _platform.Dispose();
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // A log file still held by Serilog is left for the temp folder's own cleanup.
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private Process StartPlatform(int port)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "FlowDesk.sln")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        var dll = Directory.GetFiles(Path.Combine(dir, "stubs", "PlatformApi", "bin"), "FlowDesk.Stubs.PlatformApi.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .First();
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {ApiBase}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var client = new HttpClient();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                client.GetAsync(ApiBase + "/api/v1/whatsapp/pricing").GetAwaiter().GetResult();
                return process;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The platform stand-in did not start.");
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DesktopHostCollection
{
    public const string Name = "DesktopHost";
}
