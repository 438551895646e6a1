/*
 * Binds the "Heartbeat" section; the interval is in minutes and defaults to five.
 */
namespace SELSAREN.Desktop.Configuration;

public sealed class HeartbeatOptions
{
    public const string SectionName = "Heartbeat";

    public double IntervalMinutes { get; set; } = 5;
}
