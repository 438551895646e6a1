/*
 * Installs the desktop app for the current user under LocalApplicationData. It first waits for a
 * given process or closes a running copy, then replaces the App folder with the contents of the
 * embedded payload.zip. The API base URL is written into both a local settings file beside App and
 * the extracted appsettings.json. It then sets or clears the per-user Run registry value, creates
 * a Start menu shortcut and an optional desktop shortcut, and can launch the app. Progress goes to
 * an optional IProgress, and failures surface as exceptions, with InstallCancelledException when a
 * running copy blocks the install.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SELSAREN.Shared.Runtime;
using Microsoft.Win32;

namespace SELSAREN.Desktop.Setup;

/// <summary>
/// Raised when a running copy stops the install, either by refusal, by being impossible to close,
/// or because no way to confirm closing was supplied.
/// </summary>
internal sealed class InstallCancelledException : Exception
{
    public InstallCancelledException(string message)
        : base(message)
    {
    }
}

internal static class InstallerService
{
    private static readonly string AutoStartValueName = "FlowDesk Desktop";
    private static readonly string ShortcutFileName = "FlowDesk Desktop.lnk";

    private const string PayloadResourceSuffix = "payload.zip";
    private const string SettingsResourceSuffix = "setup.settings.json";

    /// <summary>
    /// These paths are rebuilt on every access and are per user.
    /// </summary>
    public static string InstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlowDesk");

    public static string AppDirectory => Path.Combine(InstallRoot, "App");
    public static string DesktopExePath => Path.Combine(AppDirectory, "FlowDesk.Desktop.exe");
    /// <summary>
    /// The local settings file sits in InstallRoot, outside AppDirectory, so it is not removed when
    /// App is deleted on reinstall.
    /// </summary>
    public static string LocalSettingsPath => Path.Combine(InstallRoot, "appsettings.local.json");

    public static SetupSettings LoadSettings()
    {
        using var stream = OpenEmbeddedResource(SettingsResourceSuffix)
            ?? throw new InvalidOperationException("This installer was built without embedded setup.settings.json. Rebuild using Build-DesktopPackage.Stage.ps1 or Build-DesktopPackage.Prod.ps1.");

        // Deserialization goes through the source-generated SetupJsonContext rather than
        // reflection.
        var settings = JsonSerializer.Deserialize(
            stream,
            SetupJsonContext.Default.SetupSettings)
            ?? throw new InvalidOperationException("Unable to read setup.settings.json from the installer.");

        // The embedded URL must be absolute http or https. A relative URL or an ftp URL fails
        // here, before any install step runs.
        if (!Uri.TryCreate(settings.ApiBaseUrl, UriKind.Absolute, out var apiUri) ||
            (apiUri.Scheme != Uri.UriSchemeHttp && apiUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException($"ApiBaseUrl is invalid: {settings.ApiBaseUrl}");
        }

        settings.ApiBaseUrl = apiUri.ToString().TrimEnd('/');

        return settings;
    }

    /// <summary>
    /// The order matters: the running app must be gone before AppDirectory is deleted, because
    /// Windows will not delete files held open by a running program. Exactly one of waiting for a
    /// pid or closing running copies happens.
    /// </summary>
    public static void Install(InstallRequest request, IProgress<string>? progress = null)
    {
        if (request.WaitForExitProcessId is { } processId)
        {
            progress?.Report($"Waiting for process {processId} to exit...");
            WaitForProcessExit(processId, progress);
        }
        else
        {
            EnsureRunningDesktopClosed(request, progress);
        }

        progress?.Report("Preparing install folder...");
        LegacyProfileMigrator.MigrateLocalAppDataIfNeeded();
        Directory.CreateDirectory(InstallRoot);

        if (Directory.Exists(AppDirectory))
        {
            progress?.Report("Removing previous installation...");
            // The folder is deleted first because ExtractToDirectory without an overwrite flag
            // throws IOException if a file already exists. Deleting it also means no file from the
            // earlier install remains.
            Directory.Delete(AppDirectory, recursive: true);
        }

        Directory.CreateDirectory(AppDirectory);

        progress?.Report("Extracting application files...");
        using (var payloadStream = OpenEmbeddedResource(PayloadResourceSuffix)
                   ?? throw new InvalidOperationException("This installer was built without an embedded app payload. Rebuild using the stage/prod package scripts."))
        using (var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
        {
            archive.ExtractToDirectory(AppDirectory);
        }

        // The payload must hold the exe at the root of App, since the shortcuts, the Run value and
        // the launch all point to that path.
        if (!File.Exists(DesktopExePath))
        {
            throw new InvalidOperationException($"Installed payload is missing {DesktopExePath}.");
        }

        progress?.Report("Writing API configuration...");
        WriteLocalSettings(LocalSettingsPath, request.ApiBaseUrl);

        var appSettingsPath = Path.Combine(AppDirectory, "appsettings.json");
        if (File.Exists(appSettingsPath))
        {
            // appsettings.json is patched only if the payload shipped one; the local settings file
            // is always written.
            WriteAppSettingsBaseUrl(appSettingsPath, request.ApiBaseUrl);
        }

        progress?.Report(request.EnableAutoStart ? "Enabling auto-start..." : "Disabling auto-start...");
        SetAutoStart(request.EnableAutoStart);
        // The Start menu shortcut is always created, whatever the request says.
        CreateStartMenuShortcut();

        if (request.CreateDesktopShortcut)
        {
            progress?.Report("Creating desktop shortcut...");
            CreateDesktopShortcut();
        }

        if (request.LaunchAfterInstall)
        {
            progress?.Report("Launching FlowDesk Desktop...");
            LaunchDesktopApp();
        }

        progress?.Report("Installation completed.");
    }

    /// <summary>
    /// If no copy is running, nothing happens. With CloseRunningDesktopWithoutPrompt set, it closes
    /// any running copy directly. If a confirmation callback is supplied, it asks first and cancels
    /// on a false answer. With neither, the install is refused.
    /// </summary>
    private static void EnsureRunningDesktopClosed(InstallRequest request, IProgress<string>? progress)
    {
        if (!RunningDesktopProcess.IsRunning())
        {
            return;
        }

        if (request.CloseRunningDesktopWithoutPrompt)
        {
            RunningDesktopProcess.Close(progress);
            return;
        }

        if (request.ConfirmCloseRunningDesktop is { } confirmClose)
        {
            if (!confirmClose())
            {
                throw new InstallCancelledException("Installation cancelled. FlowDesk Desktop is still running.");
            }

            RunningDesktopProcess.Close(progress);
            return;
        }

        throw new InstallCancelledException(
            "FlowDesk Desktop is running. Close it from the system tray and run the installer again.");
    }

    /// <summary>
    /// An ArgumentException from GetProcessById means no process has that id, which is treated as
    /// already exited. Otherwise it polls every 250 ms for up to 120 s, reporting progress on each
    /// poll, and throws if the process is still alive.
    /// </summary>
    private static void WaitForProcessExit(int processId, IProgress<string>? progress)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return;
        }

        using (process)
        {
            // TickCount64 is a monotonic millisecond counter, so changes to the system clock do
            // not move the deadline.
            var deadline = Environment.TickCount64 + 120_000;
            while (!process.HasExited && Environment.TickCount64 < deadline)
            {
                progress?.Report("Waiting for FlowDesk Desktop to exit...");
                Thread.Sleep(250);
            }

            if (!process.HasExited)
            {
                throw new InvalidOperationException(
                    $"FlowDesk Desktop (PID {processId}) did not exit in time. Close it and run the installer again.");
            }
        }

        // Defender / file handles can remain briefly after parent process exit.
        Thread.Sleep(500);
    }

    private static void LaunchDesktopApp()
    {
        // After starting the exe through the shell, it polls every 200 ms for up to 15 s until a
        // matching process is seen. If the deadline passes, it returns without an error.
        Process.Start(new ProcessStartInfo
        {
            FileName = DesktopExePath,
            WorkingDirectory = AppDirectory,
            UseShellExecute = true
        });

        // Avoid blocking installer UI indefinitely on shell startup.
        var deadline = Environment.TickCount64 + 15_000;
        while (Environment.TickCount64 < deadline)
        {
            if (RunningDesktopProcess.IsRunning())
            {
                return;
            }

            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// CreateSubKey opens the HKCU Run key, creating it if absent. Enabling stores the exe path in
    /// quotes so a path with spaces stays one command. Disabling when no value exists does nothing.
    /// </summary>
    public static void SetAutoStart(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Run")
                        ?? throw new InvalidOperationException("Unable to open the Windows Run registry key.");

        if (enabled)
        {
            key.SetValue(AutoStartValueName, $"\"{DesktopExePath}\"");
        }
        else
        {
            key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
        }
    }

    private static void CreateStartMenuShortcut()
    {
        var programsPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        CreateShortcut(Path.Combine(programsPath, ShortcutFileName));
    }

    private static void CreateDesktopShortcut()
    {
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        CreateShortcut(Path.Combine(desktopPath, ShortcutFileName));
    }

    /// <summary>
    /// Uses WScript.Shell through late-bound COM. If the ProgID or an object is unavailable, the
    /// shortcut is skipped without error. Off Windows there is no COM activation (Mono's ProgID
    /// lookup throws), so there is no ProgID either.
    /// </summary>
    private static void CreateShortcut(string shortcutPath)
    {
        var shellType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
        if (shellType is null)
        {
            return;
        }

        var shell = Activator.CreateInstance(shellType);
        if (shell is null)
        {
            return;
        }

        // CreateShortcut only builds the shortcut object; the .lnk file is written when Save is
        // invoked, after the target, working folder and description are set.
        var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
        if (shortcut is null)
        {
            return;
        }

        var shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { DesktopExePath });
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { AppDirectory });
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "FlowDesk Desktop" });
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    /// <summary>
    /// Other top-level keys in an existing file are kept, but the whole PlatformApi object is
    /// replaced, so any other keys under it are lost. Content that parses to something other than
    /// an object, such as an array, is discarded. Text that is not valid JSON makes Parse throw.
    /// </summary>
    private static void WriteLocalSettings(string path, string apiUrl)
    {
        JsonObject root;

        if (File.Exists(path))
        {
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        root["PlatformApi"] = new JsonObject
        {
            ["BaseUrl"] = apiUrl
        };

        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
    }

    /// <summary>
    /// Unlike WriteLocalSettings, this keeps any other keys under PlatformApi and changes only
    /// BaseUrl.
    /// </summary>
    private static void WriteAppSettingsBaseUrl(string path, string apiUrl)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();

        if (root["PlatformApi"] is null)
        {
            root["PlatformApi"] = new JsonObject();
        }

        root["PlatformApi"]!["BaseUrl"] = apiUrl;
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
    }

    /// <summary>
    /// Returns null when no resource name ends with the suffix; the caller owns and disposes the
    /// stream.
    /// </summary>
    private static Stream? OpenEmbeddedResource(string resourceSuffix)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase));

        return resourceName is null
            ? null
            : assembly.GetManifestResourceStream(resourceName);
    }
}
