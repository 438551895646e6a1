/*
 * Entry point of the setup program. It parses command-line switches, loads the settings embedded
 * in the installer and optionally replaces their API URL with the one given by --api-url. With
 * --silent it calls InstallerService.Install directly, writes any error to standard error and sets
 * exit code 1; otherwise it opens SetupForm with the settings. If the settings fail to load, a
 * message box shows the error and the program ends before installing anything.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using SELSAREN.Desktop.Setup;

ApplicationConfiguration.Initialize();

var options = ParseArgs(args);
// The help check runs before the settings are loaded, so usage still prints from a build that
// lacks embedded settings. Keys match regardless of case because ParseArgs builds the dictionary
// with OrdinalIgnoreCase.
if (options.ContainsKey("help") || options.ContainsKey("?"))
{
    PrintUsage();
    return;
}

SetupSettings settings;
try
{
    settings = InstallerService.LoadSettings();
}
catch (Exception ex)
{
    MessageBox.Show(ex.Message, "FlowDesk Desktop Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
    return;
}

if (options.TryGetValue("api-url", out var apiUrlOverride) && !string.IsNullOrWhiteSpace(apiUrlOverride))
{
    if (!Uri.TryCreate(apiUrlOverride, UriKind.Absolute, out var apiUri) ||
        (apiUri.Scheme != Uri.UriSchemeHttp && apiUri.Scheme != Uri.UriSchemeHttps))
    {
        MessageBox.Show(
            "The API URL must be an absolute http or https address.",
            "FlowDesk Desktop Setup",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        return;
    }

    settings.ApiBaseUrl = apiUri.ToString().TrimEnd('/');
}

var silent = options.ContainsKey("silent");
var enableAutoStart = !options.ContainsKey("no-auto-start");
var createDesktopShortcut = !options.ContainsKey("no-desktop-shortcut");
// In silent mode the app launches even when settings.LaunchAfterInstall is false, but --no-launch
// always turns launching off.
var launchAfterInstall = !options.ContainsKey("no-launch") && (silent || settings.LaunchAfterInstall);
int? waitForExitProcessId = null;
// A pid that is non-numeric, zero or negative is dropped, which leaves null, so Install closes any
// running copy instead of waiting.
if (options.TryGetValue("wait-for-exit", out var waitForExitValue) &&
    int.TryParse(waitForExitValue, out var waitPid) &&
    waitPid > 0)
{
    waitForExitProcessId = waitPid;
}

if (silent)
{
    try
    {
        // Auto-start needs both the absence of --no-auto-start and settings.AutoStart. Without a
        // pid to wait for, a running app is closed with no prompt, since silent mode has no one to
        // answer one.
        InstallerService.Install(new InstallRequest
        {
            ApiBaseUrl = settings.ApiBaseUrl,
            EnableAutoStart = enableAutoStart && settings.AutoStart,
            CreateDesktopShortcut = createDesktopShortcut,
            LaunchAfterInstall = launchAfterInstall,
            WaitForExitProcessId = waitForExitProcessId,
            CloseRunningDesktopWithoutPrompt = !waitForExitProcessId.HasValue
        });
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        Environment.ExitCode = 1;
    }

    return;
}

Application.Run(new SetupForm(settings));
return;

static Dictionary<string, string> ParseArgs(string[] args)
{
    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < args.Length; i++)
    {
        var arg = args[i];
        if (!arg.StartsWith("--", StringComparison.Ordinal))
        {
            continue;
        }

        var key = arg[2..];
        if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
        {
            dict[key] = args[++i];
        }
        else
        {
            dict[key] = "true";
        }
    }

    return dict;
}

static void PrintUsage()
{
    Console.WriteLine("FlowDesk Desktop Setup");
    Console.WriteLine("Installs the desktop app with the baked-in environment API URL.");
    Console.WriteLine();
    Console.WriteLine("Options:");
    Console.WriteLine("  --silent                Install without showing the UI. Closes a running FlowDesk Desktop automatically.");
    Console.WriteLine("  --api-url <url>         Optional override for the baked-in API URL.");
    Console.WriteLine("  --no-auto-start         Do not register Windows sign-in auto-start.");
    Console.WriteLine("  --no-desktop-shortcut   Do not create a Desktop shortcut.");
    Console.WriteLine("  --no-launch             Do not launch the app after install.");
    Console.WriteLine("  --wait-for-exit <pid>   Wait for the process id to exit before replacing App files.");
    Console.WriteLine("  --help                  Show usage.");
}
