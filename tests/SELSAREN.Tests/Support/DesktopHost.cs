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
    /// Runs a test body on the STA thread with a WinForms message loop, as the program's UI thread
    /// is, so navigation and view models behave as they do in the program. There is one such
    /// thread for all tests: Mono's WinForms synchronization context posts through a control made
    /// on the first UI thread, so a later thread's posts would never run.
    /// </summary>
    public static void RunOnUiThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.Post(_ =>
        {
            SELSAREN.Desktop.Views.WinFormsUiThread.SetContext(SynchronizationContext.Current!);
            Task task;
            try
            {
                task = body();
            }
            catch (Exception ex)
            {
                task = Task.FromException(ex);
            }

            task.ContinueWith(t =>
            {
                SELSAREN.Desktop.Views.WinFormsUiThread.ResetContext();
                if (t.Exception is not null)
                    done.SetException(t.Exception.InnerException!);
                else
                    done.SetResult(true);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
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
