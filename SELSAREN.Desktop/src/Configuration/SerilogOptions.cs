/*
 * Binds the "SerilogOptions" section, holding a minimum log level name that defaults to
 * Information.
 */
namespace SELSAREN.Desktop.Configuration;

public sealed class SerilogOptions
{
    public const string SectionName = "SerilogOptions";

    public string MinimumLevel { get; set; } = "Information";
}
