/*
 * Manages per-user Windows integration: an autostart entry under the current user's Run registry
 * key and a .lnk shortcut on the desktop. Both point at the executable chosen by ResolveExePath.
 * The shortcut is built through late-bound COM calls on the Windows Script Host shell object, so
 * no interop assembly is referenced.
 */
using Microsoft.Win32;

namespace SELSAREN.Desktop.Services;

public sealed class DesktopShortcutService : IDesktopShortcutService
{
    /// <summary>
    /// Opened under HKEY_CURRENT_USER, so autostart applies to the signed-in user only and needs no
    /// machine-wide registry access.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string AutoStartValueName = "FlowDesk Desktop";
    private static readonly string ShortcutFileName = "FlowDesk Desktop.lnk";

    public bool IsAutoStartEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // A missing key, a missing value, a non-string value or a blank string all count as
        // disabled.
        return runKey?.GetValue(AutoStartValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    public void SetAutoStart(bool enabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath)
            ?? throw new InvalidOperationException("Unable to open the Windows Run registry key.");

        if (enabled)
        {
            // The path is wrapped in quotes so a folder with spaces is read as one path when
            // Windows launches it at sign-in.
            runKey.SetValue(AutoStartValueName, $"\"{ResolveExePath()}\"");
        }
        else
        {
            // Disabling when no entry exists does nothing instead of throwing.
            runKey.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
        }
    }

    public void CreateDesktopShortcut()
    {
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var shortcutPath = Path.Combine(desktopPath, ShortcutFileName);

        CreateShortcut(shortcutPath);
    }

    public bool DesktopShortcutExists()
    {
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var shortcutPath = Path.Combine(desktopPath, ShortcutFileName);
        return File.Exists(shortcutPath);
    }

    /// <summary>
    /// Prefers the per-user install under FlowDesk, then the one under SELSAREN, and only then the
    /// running process path. This keeps a shortcut or Run entry made from a temporary copy pointing
    /// at the installed exe.
    /// </summary>
    internal static string ResolveExePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var flowDeskInstalled = Path.Combine(localAppData, "FlowDesk", "App", "FlowDesk.Desktop.exe");
        if (File.Exists(flowDeskInstalled))
        {
            return flowDeskInstalled;
        }

        var legacyInstalled = Path.Combine(localAppData, "SELSAREN", "App", "SELSAREN.Desktop.exe");
        if (File.Exists(legacyInstalled))
        {
            return legacyInstalled;
        }

        // Environment.ProcessPath can be null; the fallback then assumes the exe sits in the app
        // base directory.
        return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FlowDesk.Desktop.exe");
    }

    internal static string ResolveWorkingDirectory()
    {
        var exePath = ResolveExePath();
        // Falls back to the base directory when the resolved path has no directory part.
        return Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;
    }

    private static void CreateShortcut(string shortcutPath)
    {
        // The ProgID lookup is only attempted on Windows; elsewhere, or when the ProgID is not
        // registered, this throws instead of returning null.
        var shellType = (OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null)
            ?? throw new InvalidOperationException("WScript.Shell is unavailable on this machine.");
        var shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Unable to create WScript.Shell.");

        // CreateShortcut only builds the shortcut object in memory. Nothing is written to disk
        // until Save is invoked at the end, after the target, working directory and description
        // are set.
        var shortcut = shellType.InvokeMember(
            "CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod,
            binder: null,
            target: shell,
            args: [shortcutPath])
            ?? throw new InvalidOperationException("Unable to create the desktop shortcut.");

        var shortcutType = shortcut.GetType();
        var exePath = ResolveExePath();
        var workingDirectory = ResolveWorkingDirectory();

        shortcutType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, binder: null, target: shortcut, args: [exePath]);
        shortcutType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, binder: null, target: shortcut, args: [workingDirectory]);
        shortcutType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, binder: null, target: shortcut, args: ["FlowDesk Desktop"]);
        shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, binder: null, target: shortcut, args: null);
    }
}
