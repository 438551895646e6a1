/*
 * Binds the "PlatformApi" section, holding the platform base URL with a localhost default.
 */
namespace SELSAREN.Desktop.Configuration;

public sealed class PlatformApiOptions
{
    public const string SectionName = "PlatformApi";

    public string BaseUrl { get; set; } = "http://localhost:5191";
}
