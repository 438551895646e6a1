using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Persists the watch-folder auto-send settings (enabled flag, folder path,
/// file extension, top-of-file header tokens, optional phone-override header name, and the active one-time-send template).
/// </summary>
public interface IOneTimeSendWatchSettingsService
{
    /// <summary>Returns the full watch settings.</summary>
    Task<OneTimeSendWatchSettingsDto> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Enables watch folder monitoring. Validates the folder, auto-generates the
    /// subfolders, saves the settings, and returns any folder creation error.
    /// </summary>
    /// <param name="watchFolderPath">Absolute path to the watched folder.</param>
    /// <param name="fileExtension">File extension without the leading dot (e.g. <c>csv</c>).</param>
    /// <param name="headers">CSV headers that identify a new drop (case-insensitive).</param>
    /// <param name="templateId">Template to use, or <c>null</c> for auto.</param>
    /// <param name="mobileHeaderName">Header that contains the recipient mobile number.</param>
    /// <param name="provider">
    /// Provider used for auto-sends. When <see cref="CommunicationProvider.None"/>, the consumer
    /// falls back to the WhatsApp API integration status (no password required).
    /// </param>
    /// <param name="catalogTemplateId">
    /// Optional WhatsApp catalog template (<see cref="WhatsAppTemplateCatalogItem"/>) to use when
    /// <paramref name="provider"/> is <see cref="CommunicationProvider.WhatsAppApi"/>; ignored otherwise.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<Result> EnableAutoSendAsync(
        string watchFolderPath,
        string fileExtension,
        IReadOnlyList<string> headers,
        Guid? templateId,
        string? mobileHeaderName = null,
        CommunicationProvider provider = CommunicationProvider.None,
        Guid? catalogTemplateId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Stops watching and clears recent-file state.</summary>
    Task StopAutoSendAsync(CancellationToken cancellationToken = default);

    /// <summary>Re-enables using previously saved folder and settings.</summary>
    Task<Result> ResumeAutoSendAsync(CancellationToken cancellationToken = default);

    /// <summary>Updates the watched folder while paused.</summary>
    Task<Result> UpdateWatchFolderAsync(string watchFolderPath, CancellationToken cancellationToken = default);

    /// <summary>Records a processed file so it is ignored on re-calls.</summary>
    Task MarkProcessedAsync(string fileName, DateTimeOffset processedUtc, CancellationToken cancellationToken = default);
}
