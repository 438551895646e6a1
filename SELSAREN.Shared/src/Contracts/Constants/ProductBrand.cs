namespace SELSAREN.Shared.Contracts.Constants;

/// <summary>
/// Product names, folder names and file names for the current brand.
/// </summary>
public static class ProductBrand
{
    public const string ShortName = "FlowDesk";
    public const string DesktopName = "FlowDesk Desktop";
    public const string DesktopExeFileName = "FlowDesk.Desktop.exe";
    public const string DesktopProcessName = "FlowDesk.Desktop";

    public const string InstalledFolderName = "FlowDesk";
    public const string DevelopmentFolderName = "FlowDesk-dev";
    public const string DocumentsFolderName = "FlowDesk";
    public const string DatabaseFileName = "flowdesk.desktop.db";

    /// <summary>
    /// Names from the SELSAREN brand, kept apart from the current names so that SELSAREN folders, databases
    /// and processes can still be referred to.
    /// </summary>
    public const string LegacyInstalledFolderName = "SELSAREN";
    public const string LegacyDevelopmentFolderName = "SELSAREN-dev";
    public const string LegacyDocumentsFolderName = "SELSAREN";
    public const string LegacyDatabaseFileName = "selsaren.desktop.db";
    public const string LegacyDesktopExeFileName = "SELSAREN.Desktop.exe";
    public const string LegacyDesktopProcessName = "SELSAREN.Desktop";
}
