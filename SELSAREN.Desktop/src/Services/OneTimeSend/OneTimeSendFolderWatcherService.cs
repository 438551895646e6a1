using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Auto Send: each spreadsheet dropped into the watch folder becomes a one-time-send batch with
/// the saved template, channel and mobile column, then moves to the processed or rejected
/// subfolder. The folder is polled because FileSystemWatcher misses events under Mono and on
/// network drives.
/// </summary>
public sealed class OneTimeSendFolderWatcherService(
    IOneTimeSendWatchSettingsService watchSettings,
    IAdHocSendService adHocSendService,
    IOneTimeSendTemplateService templateService,
    IOneTimeSendSettingsService sendSettings,
    ILogger<OneTimeSendFolderWatcherService> logger) : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    private DateTimeOffset? _lastPoll;
    private string? _folder;
    private DateTimeOffset _since;

    /// <summary>
    /// The host starts on the UI thread; the loop runs on the thread pool so reading and queueing a
    /// file never holds the window.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Run(() => PollLoopAsync(stoppingToken), stoppingToken);

    private async Task PollLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "One-time send folder poll failed.");
            }

            await Task.Delay(PollInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Only files written after the watch started count as new drops: after the last processed
    /// file when the app starts, or, once Auto Send is switched on or pointed at another folder,
    /// after the later of the poll that still saw it off and the file it was switched on with, so
    /// a file dropped before the next poll is not missed. Older spreadsheets already lying in the
    /// folder are never sent. Files go oldest first, and a file still being copied stops the round
    /// so that nothing newer overtakes it.
    /// </summary>
    private async Task PollAsync(CancellationToken cancellationToken)
    {
        var polledAt = DateTimeOffset.UtcNow;
        var settings = await watchSettings.GetAsync(cancellationToken);
        var folder = settings.WatchFolderPath;
        if (!settings.AutoSendEnabled || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            _folder = null;
            _lastPoll = polledAt;
            return;
        }

        if (!string.Equals(_folder, folder, StringComparison.OrdinalIgnoreCase))
        {
            var processed = settings.LastProcessedUtc ?? DateTimeOffset.MinValue;
            _since = _lastPoll > processed ? _lastPoll.Value : processed;
            _folder = folder;
        }

        _lastPoll = polledAt;
        var files = Directory.EnumerateFiles(folder)
            .Where(path => string.Equals(Path.GetExtension(path), "." + settings.FileExtension, StringComparison.OrdinalIgnoreCase))
            .Select(path => (Path: path, Written: LastTouchedUtc(path)))
            .Where(file => file.Written > _since)
            .OrderBy(file => file.Written)
            .ToList();

        foreach (var file in files)
        {
            if (WatchFolderFiles.IsStillBeingWritten(file.Path))
                break;

            await HandleFileAsync(settings, file.Path, cancellationToken);
            _since = file.Written;
        }
    }

    private async Task HandleFileAsync(OneTimeSendWatchSettingsDto settings, string path, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(path);
        string? failure;
        try
        {
            failure = await SendFileAsync(settings, path, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Auto Send of {FileName} failed.", fileName);
            failure = ex.Message;
        }

        if (failure is not null)
        {
            logger.LogInformation("Auto Send rejected {FileName}: {Reason}", fileName, failure);
            await adHocSendService.RecordAutoSendFailureAsync(fileName, failure, templateId: settings.TemplateId, cancellationToken: cancellationToken);
        }

        // A file left behind is older than the watch mark, so it is not sent again.
        WatchFolderFiles.MoveInto(path, Path.Combine(settings.WatchFolderPath!, failure is null ? settings.ProcessedSubfolderName : settings.RejectedSubfolderName), logger);
        await watchSettings.MarkProcessedAsync(fileName, DateTimeOffset.UtcNow, cancellationToken);
    }

    /// <summary>
    /// Returns null once the batch is queued, otherwise the reason the file is rejected. A file
    /// must still carry the columns the template was set up with.
    /// </summary>
    private async Task<string?> SendFileAsync(OneTimeSendWatchSettingsDto settings, string path, CancellationToken cancellationToken)
    {
        var inspect = await adHocSendService.InspectAsync(path, cancellationToken);
        if (inspect.IsFailure)
            return inspect.Error.Message;

        var headers = inspect.Value.Headers;
        if (WatchFolderFiles.MissingColumns(settings.PersistedHeaders, headers) is { } missing)
            return missing;

        var mobileHeader = OneTimeSendHeaderResolver.FindMobileHeaderIndex(headers, settings.MobileHeaderName) >= 0
            ? settings.MobileHeaderName
            : OneTimeSendHeaderResolver.SuggestMobileHeader(headers);
        if (mobileHeader is null)
            return "The file has no mobile number column.";

        var provider = await ResolveProviderAsync(settings, cancellationToken);
        var ready = await adHocSendService.EnsureProviderReadyAsync(provider, cancellationToken);
        if (ready.IsFailure)
            return ready.Error.Message;

        var templateId = provider == CommunicationProvider.WhatsAppApi
            ? null
            : settings.TemplateId ?? (await templateService.GetActiveAsync(cancellationToken))?.Id;
        var introEnabled = await sendSettings.GetIntroMessageEnabledAsync(cancellationToken);
        var preview = await adHocSendService.PreviewAsync(new AdHocPreviewRequest
        {
            FilePath = path,
            TemplateId = templateId,
            CatalogTemplateId = settings.CatalogTemplateId,
            // Null takes the template's intro; empty sends the main message alone.
            IntroContent = introEnabled ? null : string.Empty,
            MobileHeaderName = mobileHeader,
            Provider = provider
        }, cancellationToken);
        if (preview.IsFailure)
            return preview.Error.Message;

        var queued = await adHocSendService.QueueSendAsync(new AdHocQueueRequest
        {
            Name = $"Auto Send {Path.GetFileNameWithoutExtension(path)}",
            Preview = preview.Value,
            Source = OneTimeSendSource.Auto,
            PreferredSendTime = await sendSettings.GetPreferredSendTimeAsync(cancellationToken)
        }, cancellationToken);
        return queued.IsFailure ? queued.Error.Message : null;
    }

    /// <summary>
    /// With no saved channel, the API is used when it is set up and an approved template was
    /// chosen; otherwise WhatsApp Desktop.
    /// </summary>
    private async Task<CommunicationProvider> ResolveProviderAsync(OneTimeSendWatchSettingsDto settings, CancellationToken cancellationToken)
    {
        if (settings.Provider != CommunicationProvider.None)
            return settings.Provider;

        return settings.CatalogTemplateId is not null &&
               (await adHocSendService.EnsureProviderReadyAsync(CommunicationProvider.WhatsAppApi, cancellationToken)).IsSuccess
            ? CommunicationProvider.WhatsAppApi
            : CommunicationProvider.WhatsAppDesktop;
    }

    /// <summary>
    /// A copy keeps the source's write time on Windows but gets a new creation time, so the later
    /// of the two tells when the file arrived.
    /// </summary>
    private static DateTimeOffset LastTouchedUtc(string path)
    {
        var created = File.GetCreationTimeUtc(path);
        var written = File.GetLastWriteTimeUtc(path);
        return new DateTimeOffset(created > written ? created : written, TimeSpan.Zero);
    }
}
