using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SELSAREN.Desktop.Services.Auth;

namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// Imports files dropped into the Master and Renewal watch folders with the layout saved when Auto
/// Import was turned on, then moves each one aside so the folder shows only what is still to do.
/// It polls instead of using a FileSystemWatcher: under Mono those events are unreliable, and files
/// copied in while the app was closed would raise none.
/// </summary>
public sealed class ImportFolderWatcherService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly IImportWatchSettingsService _watchSettingsService;
    private readonly ILicImportService _importService;
    private readonly ISessionService _sessionService;
    private readonly ILogger<ImportFolderWatcherService> _logger;

    public ImportFolderWatcherService(
        IImportWatchSettingsService watchSettingsService,
        ILicImportService importService,
        ISessionService sessionService,
        ILogger<ImportFolderWatcherService> logger)
    {
        _watchSettingsService = watchSettingsService;
        _importService = importService;
        _sessionService = sessionService;
        _logger = logger;
    }

    /// <summary>
    /// The host starts on the UI thread; the loop runs on the thread pool so an import never holds
    /// the window.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Run(() => PollLoopAsync(stoppingToken), stoppingToken);

    private async Task PollLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Auto Import poll failed.");
            }

            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Waits for a signed-in session: the import takes its module rules from it, and the host
    /// starts before sign-in.
    /// </summary>
    private async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        if (_sessionService.Current?.IsAuthenticated != true)
        {
            return;
        }

        foreach (var settings in await _watchSettingsService.GetAllAsync(cancellationToken))
        {
            if (!settings.AutoImportEnabled || !Directory.Exists(settings.WatchFolderPath))
            {
                continue;
            }

            // Oldest first, so a later file's due dates win over an earlier one's.
            var files = new DirectoryInfo(settings.WatchFolderPath!).GetFiles()
                .Where(file => string.Equals(file.Extension, "." + settings.FileExtension, StringComparison.OrdinalIgnoreCase)
                               && !WasProcessed(settings, file)
                               && !WatchFolderFiles.IsStillBeingWritten(file.FullName))
                .OrderBy(file => file.LastWriteTimeUtc);

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await ImportFileAsync(settings, file, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Left in place, so it is tried again on the next poll.
                    _logger.LogError(ex, "Auto Import of {FileName} failed.", file.Name);
                }
            }
        }
    }

    private async Task ImportFileAsync(ImportWatchSettingsDto settings, FileInfo file, CancellationToken cancellationToken)
    {
        // Taken before the move, which may rename the file.
        var fileName = file.Name;
        var problem = await CheckLayoutAsync(settings, file, cancellationToken);
        if (problem is null)
        {
            var result = await _importService.ImportAsync(file.FullName, settings.Mode, settings.ColumnOverrides, cancellationToken);
            if (result.IsFailure)
            {
                problem = result.Error.Message;
            }
            else
            {
                _logger.LogInformation(
                    "Auto Import {Mode} of {FileName}: created {Created}, updated {Updated}, failed {Failed}.",
                    settings.Mode,
                    file.Name,
                    result.Value.Created,
                    result.Value.Updated,
                    result.Value.Failed);
            }
        }

        if (problem is not null)
        {
            _logger.LogWarning("Auto Import {Mode} rejected {FileName}: {Problem}", settings.Mode, file.Name, problem);
        }

        WatchFolderFiles.MoveInto(file.FullName, Path.Combine(settings.WatchFolderPath!, problem is null ? settings.ProcessedSubfolderName : settings.RejectedSubfolderName), _logger);
        await _watchSettingsService.MarkProcessedAsync(settings.Mode, fileName, DateTimeOffset.UtcNow, cancellationToken);
    }

    private async Task<string?> CheckLayoutAsync(ImportWatchSettingsDto settings, FileInfo file, CancellationToken cancellationToken)
    {
        var inspect = await _importService.InspectAsync(file.FullName, cancellationToken);
        return inspect.IsFailure ? inspect.Error.Message : WatchFolderFiles.MissingColumns(settings.PersistedHeaders, inspect.Value.Headers);
    }

    /// <summary>
    /// A file that could not be moved out is skipped until it changes again.
    /// </summary>
    private static bool WasProcessed(ImportWatchSettingsDto settings, FileInfo file) =>
        string.Equals(file.Name, settings.LastSeenFileName, StringComparison.OrdinalIgnoreCase)
        && settings.LastProcessedUtc is { } processedUtc
        && file.LastWriteTimeUtc <= processedUtc.UtcDateTime;
}
