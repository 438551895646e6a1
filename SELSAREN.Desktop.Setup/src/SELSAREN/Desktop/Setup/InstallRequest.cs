/*
 * Carries one install run's choices (endpoint, auto-start, shortcut, launch flags) and how to
 * handle an already running desktop process.
 */
namespace SELSAREN.Desktop.Setup;

internal sealed class InstallRequest
{
    public required string ApiBaseUrl { get; init; }
    public required bool EnableAutoStart { get; init; }
    public required bool CreateDesktopShortcut { get; init; }
    public required bool LaunchAfterInstall { get; init; }
    public int? WaitForExitProcessId { get; init; }
    public bool CloseRunningDesktopWithoutPrompt { get; init; }
    public Func<bool>? ConfirmCloseRunningDesktop { get; init; }
}
