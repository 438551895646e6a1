/*
 * Decides whether the app runs as an installed copy or a development copy, and derives its
 * per-user paths from that. Those are the data folder, the local settings file, the log file, the
 * database file and the credential resource name. Resolve compares the application's base
 * directory with two install locations under LocalAppData. The private constructor makes Resolve
 * the only way to get an instance, and every property is read-only.
 */
namespace SELSAREN.Desktop.Configuration;

public enum DesktopProfileKind
{
    Installed,
    Development
}

public sealed class DesktopRuntimeProfile
{
    public const string InstalledFolderName = "FlowDesk";
    public const string DevelopmentFolderName = "FlowDesk-dev";
    public const string InstalledCredentialResource = "SELSAREN.Desktop";
    public const string DevelopmentCredentialResource = "SELSAREN.Desktop.Dev";
    public const string LocalSettingsFileName = "appsettings.local.json";
    public const string DatabaseFileName = "flowdesk.desktop.db";

    private DesktopRuntimeProfile(
        DesktopProfileKind kind,
        string dataFolder,
        string credentialResourceName)
    {
        Kind = kind;
        DataFolder = dataFolder;
        CredentialResourceName = credentialResourceName;
    }

    public DesktopProfileKind Kind { get; }

    public string DataFolder { get; }

    public string CredentialResourceName { get; }

    public string LocalSettingsPath => Path.Combine(DataFolder, LocalSettingsFileName);

    public string LogFilePath => Path.Combine(DataFolder, "desktop-.log");

    public string DatabasePath => Path.Combine(DataFolder, DatabaseFileName);

    public static DesktopRuntimeProfile Resolve(
        string? appBaseDirectory = null,
        string? localAppData = null)
    {
        // Either input can be passed in; a null one falls back to the process base directory or
        // the current user's LocalAppData folder.
        appBaseDirectory ??= AppContext.BaseDirectory;
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Only a run from LocalAppData\FlowDesk\App or LocalAppData\SELSAREN\App counts as
        // installed, and both use the FlowDesk data folder. Any other location, such as a build
        // output folder, gets FlowDesk-dev.
        var installedApp = Path.Combine(localAppData, InstalledFolderName, "App");
        var legacyInstalledApp = Path.Combine(localAppData, "SELSAREN", "App");
        // For example, a base directory of "<LocalAppData>\FlowDesk\App\" matches, because
        // PathsEqual drops trailing separators and ignores case. "<LocalAppData>\FlowDesk\App\bin"
        // does not match and yields the Development profile.
        if (PathsEqual(appBaseDirectory, installedApp) ||
            PathsEqual(appBaseDirectory, legacyInstalledApp))
            return new DesktopRuntimeProfile(
                DesktopProfileKind.Installed,
                Path.Combine(localAppData, InstalledFolderName),
                InstalledCredentialResource);

        return new DesktopRuntimeProfile(
            DesktopProfileKind.Development,
            Path.Combine(localAppData, DevelopmentFolderName),
            DevelopmentCredentialResource);
    }

    /// <summary>
    /// Returns the same path as installedApp in Resolve, and only the FlowDesk location, never the
    /// SELSAREN one.
    /// </summary>
    public static string GetInstalledAppDirectory(string localAppData) =>
        Path.Combine(localAppData, InstalledFolderName, "App");

    /// <summary>
    /// GetFullPath resolves relative segments and normalises separators, with relative inputs taken
    /// against the current directory. Trailing separators are then trimmed and the comparison
    /// ignores case, so "…\App\" equals "…\app".
    /// </summary>
    internal static bool PathsEqual(string left, string right)
    {
        var fullLeft = Path.GetFullPath(left).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var fullRight = Path.GetFullPath(right).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return string.Equals(fullLeft, fullRight, StringComparison.OrdinalIgnoreCase);
    }
}
