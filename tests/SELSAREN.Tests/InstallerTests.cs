/*
 * Runs the installer's Install method and its command-line entry point inside a throwaway profile.
 * The constructor points XDG_DATA_HOME and HOME at a fresh temporary folder, and each test either
 * installs or runs setup. Dispose then restores both variables, puts the registry Run value back
 * to what it was when the instance was built, and deletes the folder. A second install shows that
 * files left in the app folder do not survive and that auto-start is cleared. The command-line
 * test runs on the UI thread so an Application.Idle handler can read and close the message box
 * setup shows.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using SELSAREN.Desktop.Setup;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The installer (FlowDesk.Setup.exe) into a profile folder of the test's own. Mono reads
/// LocalApplicationData from XDG_DATA_HOME on every call but its registry from HOME once per
/// process, so the Run value the install writes is put back as it was afterwards.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class InstallerTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// A new folder name for each test instance, so two tests never see each other's installed
    /// files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "flowdesk-setup-" + Guid.NewGuid().ToString("N"));
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// Read in a field initializer, before the constructor changes HOME, so Dispose restores
    /// exactly the earlier value; null means there was no value, and Dispose deletes it instead.
    /// </summary>
    private readonly object? _runValue = RunValue();

    public InstallerTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("HOME", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("HOME", _home);
        // CreateSubKey opens the key or creates it, so the restore also works when the key did not
        // exist before the test.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (_runValue is null)
            key.DeleteValue("FlowDesk Desktop", throwOnMissingValue: false);
        else
            key.SetValue("FlowDesk Desktop", _runValue);
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Install_unpacks_the_program_points_it_at_the_api_and_sets_then_clears_auto_start()
    {
        Install(autoStart: true);

        Assert.Equal(Path.Combine(_root, "data", "FlowDesk", "App", "FlowDesk.Desktop.exe"), InstallerService.DesktopExePath);
        Assert.True(File.Exists(InstallerService.DesktopExePath));
        Assert.Equal("http://127.0.0.1:5999", BaseUrl(InstallerService.LocalSettingsPath));
        Assert.Equal("http://127.0.0.1:5999", BaseUrl(Path.Combine(InstallerService.AppDirectory, "appsettings.json")));
        Assert.Equal($"\"{InstallerService.DesktopExePath}\"", RunValue());

        // A stray file planted in the app folder; the reinstall below must remove it, which shows
        // that old files are not kept across an install.
        File.WriteAllText(Path.Combine(InstallerService.AppDirectory, "left-over.dll"), "old");
        Install(autoStart: false);

        Assert.False(File.Exists(Path.Combine(InstallerService.AppDirectory, "left-over.dll")));
        Assert.Null(RunValue());
    }

    [Fact]
    public void Command_line_prints_usage_and_refuses_an_api_url_that_is_not_http() => DesktopHost.RunOnUiThread(() =>
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            RunSetup("--help");
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("--wait-for-exit <pid>", output.ToString());
        // The ftp scheme is refused before anything is installed, and the message box text comes
        // back through RunSetup; the next assertion checks that no install folder appeared.
        Assert.Equal("The API URL must be an absolute http or https address.", RunSetup("--silent", "--api-url", "ftp://example.test"));
        Assert.False(Directory.Exists(Path.Combine(_root, "data", "FlowDesk")));
        return Task.CompletedTask;
    });

    /// <summary>As an update runs it: the program it replaces has already exited.</summary>
    private static void Install(bool autoStart)
    {
        // Starts a short-lived process and waits for it, so the id passed as WaitForExitProcessId
        // names a process that is already gone.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        InstallerService.Install(new InstallRequest
        {
            ApiBaseUrl = "http://127.0.0.1:5999",
            EnableAutoStart = autoStart,
            CreateDesktopShortcut = true,
            LaunchAfterInstall = false,
            WaitForExitProcessId = exited.Id
        });
    }

    /// <summary>
    /// Runs the setup program's entry point; a message box it shows is closed and its text (a
    /// field of Mono's message box form) returned.
    /// </summary>
    private static string? RunSetup(params string[] args)
    {
        string? message = null;
        // Runs on each idle tick of the message loop the dialog runs. It reads the private text
        // field by reflection before closing the form, while the form still exists, and it acts
        // only on forms titled as the setup program's dialog.
        EventHandler close = (_, _) =>
        {
            foreach (var form in Application.OpenForms.OfType<Form>().Where(f => f.Text == "FlowDesk Desktop Setup").ToList())
            {
                message = (string?)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                form.Close();
            }
        };
        Application.Idle += close;
        try
        {
            // Main takes the string array as its one parameter, so the array is wrapped in an
            // object array. The call blocks until the entry point returns, which is why the idle
            // handler must close any dialog first.
            typeof(InstallerService).Assembly.EntryPoint!.Invoke(null, [args]);
        }
        finally
        {
            // Removed in finally so the handler never closes forms raised later by other tests on
            // the same thread.
            Application.Idle -= close;
        }

        return message;
    }

    /// <summary>
    /// Each null-forgiving step throws when PlatformApi:BaseUrl is missing, so a malformed file
    /// fails the test instead of yielding null.
    /// </summary>
    private static string? BaseUrl(string settingsPath) =>
        JsonNode.Parse(File.ReadAllText(settingsPath))!["PlatformApi"]!["BaseUrl"]!.GetValue<string>();

    private static object? RunValue()
    {
        // OpenSubKey returns null when the key is absent; the null-conditional then makes the
        // result null, the same as a missing value.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("FlowDesk Desktop");
    }
}
