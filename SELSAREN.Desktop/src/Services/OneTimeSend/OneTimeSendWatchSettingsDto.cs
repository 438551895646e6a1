using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// The one-time-send auto-send watch as the screens and the folder watcher read it.
/// </summary>
public sealed class OneTimeSendWatchSettingsDto
{
    public bool AutoSendEnabled { get; init; }
    public string? WatchFolderPath { get; init; }
    public string? FileExtension { get; init; }
    public IReadOnlyList<string> PersistedHeaders { get; init; } = [];
    public Guid? TemplateId { get; init; }
    public Guid? CatalogTemplateId { get; init; }
    public CommunicationProvider Provider { get; init; }
    public string? MobileHeaderName { get; init; }
    public string? LastSeenFileName { get; init; }
    public DateTimeOffset? LastProcessedUtc { get; init; }
    public string ProcessedSubfolderName { get; init; } = "_processed";
    public string RejectedSubfolderName { get; init; } = "_rejected";

    /// <summary>
    /// Configured once a folder and the headers of a sample file are saved.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(WatchFolderPath) && PersistedHeaders.Count > 0;

    /// <summary>
    /// Which channel auto-sends go out on, for the status lines.
    /// </summary>
    public string ChannelSummary => Provider == CommunicationProvider.WhatsAppApi ? "WhatsApp Cloud API" : "WhatsApp Desktop";
}
