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
                .Where(file => string.Equals(file.Extension, settings.FileExtension, StringComparison.OrdinalIgnoreCase)
                               && !WasProcessed(settings, file)
                               && !IsStillBeingWritten(file))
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

        MoveInto(file, Path.Combine(settings.WatchFolderPath!, problem is null ? settings.ProcessedSubfolderName : settings.RejectedSubfolderName));
        await _watchSettingsService.MarkProcessedAsync(settings.Mode, fileName, DateTimeOffset.UtcNow, cancellationToken);
    }

    /// <summary>
    /// A file belongs to the watch only when it carries every header of the file Auto Import was
    /// set up with; the saved column mapping names those headers.
    /// </summary>
    private async Task<string?> CheckLayoutAsync(ImportWatchSettingsDto settings, FileInfo file, CancellationToken cancellationToken)
    {
        var inspect = await _importService.InspectAsync(file.FullName, cancellationToken);
        if (inspect.IsFailure)
        {
            return inspect.Error.Message;
        }

        var headers = new HashSet<string>(inspect.Value.Headers.Select(header => header.Trim()), StringComparer.OrdinalIgnoreCase);
        var missing = settings.PersistedHeaders.Where(header => !string.IsNullOrWhiteSpace(header) && !headers.Contains(header.Trim())).ToList();
        return missing.Count == 0 ? null : $"Missing columns: {string.Join(", ", missing)}.";
    }

    /// <summary>
    /// A file that could not be moved out is skipped until it changes again.
    /// </summary>
    private static bool WasProcessed(ImportWatchSettingsDto settings, FileInfo file) =>
        string.Equals(file.Name, settings.LastSeenFileName, StringComparison.OrdinalIgnoreCase)
        && settings.LastProcessedUtc is { } processedUtc
        && file.LastWriteTimeUtc <= processedUtc.UtcDateTime;

    /// <summary>
    /// A file still being copied in cannot be opened exclusively; it is picked up on a later poll.
    /// </summary>
    private static bool IsStillBeingWritten(FileInfo file)
    {
        try
        {
            using var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Never overwrites: a name already taken gets a timestamp, as the import screen does.
    /// </summary>
    private void MoveInto(FileInfo file, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, file.Name);
            if (File.Exists(destination))
            {
                destination = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(file.Name)}_{DateTime.Now:yyyyMMddHHmmss}{file.Extension}");
            }

            file.MoveTo(destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Auto Import could not move {FileName} to {Folder}.", file.Name, folder);
        }
    }
}
