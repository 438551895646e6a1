/*
 * Binds the "CommunicationQueue" section, holding poll interval in seconds, retry limit and batch
 * size, each with a default.
 */
namespace SELSAREN.Desktop.Configuration;

public sealed class CommunicationQueueOptions
{
    public const string SectionName = "CommunicationQueue";

    public double PollIntervalSeconds { get; set; } = 30;
    public int MaxRetryCount { get; set; } = 3;
    public int BatchSize { get; set; } = 5;
}
