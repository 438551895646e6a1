using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SELSAREN.Desktop;
using SELSAREN.Desktop.Infrastructure.Persistence;

// The program's settings and profile folder come from process-wide environment variables, and the
// stand-ins write to the shared temp folder: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    /// <summary>The PlaceholderText binding Program's start-up settings register before any view exists.</summary>
    static DesktopHost() => FrameworkExtensions.RegisterPlaceholderTextBinding();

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
    /// Runs a test body on the STA thread with a WinForms message loop that these tests share, as
    /// the program's UI thread is. One thread for all: Mono's WinForms marshals and quits through
    /// windows of the first thread that used it, so a later UI thread would never see its posts.
    /// </summary>
    public static void RunOnUiThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiContext.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits, awaiting so that work posted to the UI thread runs, until the condition holds or ten
    /// seconds have passed; the result says which.
    /// </summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (await condition())
                return true;
            await Task.Delay(100);
        }

        return false;
    }

    /// <summary>The button a user sees with this text, anywhere in a view (the views name none).</summary>
    public static Button Button(Control root, string text) =>
        root.Controls.Cast<Control>().Select(child => child as Button is { } button && button.Text == text ? button : Button(child, text)).FirstOrDefault(found => found is not null)!;

    private static readonly Lazy<SynchronizationContext> UiContext = new(() =>
    {
        var started = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            // Controls would otherwise install Mono's WindowsFormsSynchronizationContext, which
            // posts to that first thread, over this one.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            var context = new UiThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            SELSAREN.Desktop.Views.WinFormsUiThread.SetContext(context);
            started.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return started.Task.Result;
    });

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
        // Releases are offered from a downloads folder of this host's own (empty until a test puts
        // an installer there).
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {ApiBase} --downloads \"{Path.Combine(Root, "downloads")}\"")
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

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // A loaded machine can take a while to start a .NET process: up to a minute.
        for (var attempt = 0; attempt < 600; attempt++)
        {
            try
            {
                client.GetAsync(ApiBase + "/api/v1/whatsapp/pricing").GetAwaiter().GetResult();
                return process;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The platform stand-in did not start.");
    }
}

/// <summary>Posts through a control of the UI thread itself, as .NET's WinForms context does.</summary>
internal sealed class UiThreadContext : SynchronizationContext
{
    private readonly Control _control = new();

    public UiThreadContext() => _control.CreateControl();

    public override void Post(SendOrPostCallback d, object? state) => _control.BeginInvoke(d, state);

    public override void Send(SendOrPostCallback d, object? state) => _control.Invoke(d, state);

    public override SynchronizationContext CreateCopy() => this;
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DesktopHostCollection
{
    public const string Name = "DesktopHost";
}
