/*
 * Toggles auto-start and creates or checks for a desktop shortcut.
 */
namespace SELSAREN.Desktop.Services;

public interface IDesktopShortcutService
{
    bool IsAutoStartEnabled();
    void SetAutoStart(bool enabled);
    void CreateDesktopShortcut();
    bool DesktopShortcutExists();
}
