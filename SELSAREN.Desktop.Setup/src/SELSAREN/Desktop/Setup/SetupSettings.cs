/*
 * Holds installer settings with local-development defaults, and SetupJsonContext registers this
 * type for source-generated System.Text.Json serialization.
 */
namespace SELSAREN.Desktop.Setup;

internal sealed class SetupSettings
{
    public string Environment { get; set; } = "Local";
    public string DisplayName { get; set; } = "FlowDesk Desktop";
    public string ApiBaseUrl { get; set; } = "http://localhost:5191";
    public bool AutoStart { get; set; } = true;
    public bool LaunchAfterInstall { get; set; } = true;
}
