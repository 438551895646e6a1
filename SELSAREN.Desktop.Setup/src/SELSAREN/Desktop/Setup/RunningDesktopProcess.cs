/*
 * Finds and closes running copies of the desktop app under either of two process names, leaving
 * out the setup's own process. Under Mono it also matches runtime host processes by their command
 * line. Close escalates in steps: it asks each main window to close, waits up to 10 s, kills the
 * process trees still found, waits up to 5 s more, and throws InstallCancelledException if any
 * copy remains. Each check queries the process list again, so processes that exit or start during
 * the wait are seen.
 */
using System.Diagnostics;
using System.Linq;

namespace SELSAREN.Desktop.Setup;

internal static class RunningDesktopProcess
{
    private static readonly string[] ProcessNames = { "FlowDesk.Desktop", "SELSAREN.Desktop" };
    private static readonly TimeSpan GracefulCloseTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ForceCloseTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// True when any process under either name, other than this setup, is found.
    /// </summary>
    public static bool IsRunning() => GetRunningProcesses().Length > 0;

    public static void Close(IProgress<string>? progress = null)
    {
        var processes = GetRunningProcesses();
        if (processes.Length == 0)
        {
            return;
        }

        progress?.Report("Closing FlowDesk Desktop...");

        foreach (var process in processes)
        {
            // Only processes that have a main window handle get a close request. A copy with no
            // such window, for example one living only in the tray, is left to the kill step.
            TryCloseMainWindow(process);
        }

        WaitForExit(GetRunningProcesses(), GracefulCloseTimeout);

        // A fresh list is taken here, so only copies still alive after the grace period are
        // killed, and progress is reported once for each of them.
        foreach (var process in GetRunningProcesses())
        {
            progress?.Report("FlowDesk Desktop did not exit gracefully. Closing it now...");
            TryKill(process);
        }

        WaitForExit(GetRunningProcesses(), ForceCloseTimeout);
        DisposeProcesses(processes);

        if (IsRunning())
        {
            throw new InstallCancelledException(
                "FlowDesk Desktop could not be closed. Right-click the tray icon, choose Exit, and run the installer again.");
        }
    }

    private static Process[] GetRunningProcesses()
    {
        // Leaving out our own pid means the setup never counts or closes itself.
        var setupPid = Environment.ProcessId;
        var processes = new List<Process>();

        foreach (var name in ProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name).Concat(MonoHostedProcesses(name)))
            {
                // Any exception while checking a process drops that entry and disposes it.
                try
                {
                    if (process.Id != setupPid)
                    {
                        processes.Add(process);
                    }
                    else
                    {
                        process.Dispose();
                    }
                }
                catch
                {
                    process.Dispose();
                }
            }
        }

        return processes.ToArray();
    }

    /// <summary>
    /// Under Mono a managed program's process is named after the runtime ("mono-sgen"), so the exe
    /// it runs is read from its command line instead.
    /// </summary>
    private static IEnumerable<Process> MonoHostedProcesses(string name) =>
        Type.GetType("Mono.Runtime") is null
            ? []
            : Process.GetProcessesByName("mono-sgen").Concat(Process.GetProcessesByName("mono"))
                .Where(process => RunsExe(process.Id, name + ".exe"));

    /// <summary>
    /// /proc/&lt;pid&gt;/cmdline holds the arguments separated by NUL characters. A process matches
    /// if any argument's file name equals exeName, ignoring case, so "mono
    /// /opt/app/FlowDesk.Desktop.exe" matches "FlowDesk.Desktop.exe".
    /// </summary>
    private static bool RunsExe(int processId, string exeName)
    {
        try
        {
            return File.ReadAllText($"/proc/{processId}/cmdline").Split('\0')
                .Any(arg => string.Equals(Path.GetFileName(arg), exeName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Gone meanwhile, or not ours to read.
            return false;
        }
    }

    private static void TryCloseMainWindow(Process process)
    {
        try
        {
            if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
            {
                process.CloseMainWindow();
            }
        }
        catch
        {
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Killing the whole tree also ends any child processes the app started.
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Already exited or access denied.
        }
    }

    /// <summary>
    /// It polls every 200 ms by querying the process list again, not by using the array passed in.
    /// The passed array is used only for disposal, and only when the deadline passes.
    /// </summary>
    private static void WaitForExit(Process[] processes, TimeSpan timeout)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            if (GetRunningProcesses().Length == 0)
            {
                return;
            }

            Thread.Sleep(200);
        }

        DisposeProcesses(processes);
    }

    /// <summary>
    /// Exceptions from Dispose are swallowed, so every process in the list gets disposed.
    /// </summary>
    private static void DisposeProcesses(IEnumerable<Process> processes)
    {
        foreach (var process in processes)
        {
            try
            {
                process.Dispose();
            }
            catch
            {
                // ignore
            }
        }
    }
}
