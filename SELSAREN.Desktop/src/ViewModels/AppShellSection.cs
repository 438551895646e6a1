namespace SELSAREN.Desktop.ViewModels;

/// <summary>Primary navigation destinations in the main shell.</summary>
public enum AppShellSection
{
    /// <summary>
    /// Members carry no explicit values, so inserting one renumbers every later section.
    /// </summary>
    Home,
    Dashboard,
    Customers,
    WorkItems,
    CaSetup,
    FilingTypes,
    Workflows,
    Templates,
    Logs,
    AdHocSends,
    Import,
    Settings
}
