/*
 * Keeps the auto-send watch configuration in one singleton row and returns it as a DTO that also
 * carries the mobile header from the app settings store. Enabling, resuming and changing the
 * folder each prepare the folder on disk first and write nothing when that fails. Resuming and
 * changing the folder also require a watch that is already configured. Every write goes through
 * UpdateAsync, which loads or creates the row in its own context, applies one change and saves.
 * Stopping clears the last-processed marker that MarkProcessedAsync sets.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Reads and writes the single auto-send watch row. The chosen mobile column has no column in that
/// table, so it is kept in AppSettings next to it.
/// </summary>
public sealed class OneTimeSendWatchSettingsService(
    IDbContextFactory<DesktopDbContext> dbContextFactory,
    IAppSettingsStore settingsStore) : IOneTimeSendWatchSettingsService
{
    private const string MobileHeaderKey = "OneTimeSend.AutoSendMobileHeader";

    public async Task<OneTimeSendWatchSettingsDto> GetAsync(CancellationToken cancellationToken = default)
    {
        OneTimeSendWatchSettings settings;
        using (var db = await dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            // With no row yet, a fresh entity supplies the defaults, so the DTO is built even
            // before auto-send was ever enabled.
            settings = await db.OneTimeSendWatchSettings.AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == OneTimeSendWatchSettings.SingletonId, cancellationToken)
                ?? new OneTimeSendWatchSettings();
        }

        // Provider text that does not parse as a CommunicationProvider maps to None.
        return new OneTimeSendWatchSettingsDto
        {
            AutoSendEnabled = settings.AutoSendEnabled,
            WatchFolderPath = settings.WatchFolderPath,
            FileExtension = settings.FileExtension,
            PersistedHeaders = JsonSerializer.Deserialize<List<string>>(settings.PersistedHeadersJson) ?? [],
            TemplateId = settings.TemplateId,
            CatalogTemplateId = settings.CatalogTemplateId,
            Provider = Enum.TryParse<CommunicationProvider>(settings.Provider, out var provider) ? provider : CommunicationProvider.None,
            MobileHeaderName = await settingsStore.GetAsync(MobileHeaderKey, cancellationToken),
            LastSeenFileName = settings.LastSeenFileName,
            LastProcessedUtc = settings.LastProcessedUtc,
            ProcessedSubfolderName = settings.ProcessedSubfolderName,
            RejectedSubfolderName = settings.RejectedSubfolderName
        };
    }

    public async Task<Result> EnableAutoSendAsync(
        string watchFolderPath,
        string fileExtension,
        IReadOnlyList<string> headers,
        Guid? templateId,
        string? mobileHeaderName = null,
        CommunicationProvider provider = CommunicationProvider.None,
        Guid? catalogTemplateId = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before the folder is touched, so a missing extension creates no directories.
        if (string.IsNullOrWhiteSpace(fileExtension))
            return Result.Failure(new Error(ErrorCodes.Validation, "The file type to watch for is missing.", ErrorType.Validation));

        var folder = await PrepareFolderAsync(watchFolderPath, cancellationToken);
        if (folder.IsFailure)
            return folder;

        await UpdateAsync(settings =>
        {
            settings.AutoSendEnabled = true;
            settings.WatchFolderPath = folder.Value;
            // Trims spaces and then any leading dots, so " .csv" is stored as "csv".
            settings.FileExtension = fileExtension.Trim().TrimStart('.');
            // Blank headers are dropped and the rest trimmed; an all-blank list leaves the watch
            // unconfigured, because IsConfigured needs at least one header.
            settings.PersistedHeadersJson = JsonSerializer.Serialize(headers.Where(header => !string.IsNullOrWhiteSpace(header)).Select(header => header.Trim()));
            // Desktop sends use a saved message set, API sends an approved catalog template; the
            // other id is dropped so the watcher cannot mix them.
            settings.TemplateId = provider == CommunicationProvider.WhatsAppApi ? null : templateId;
            settings.CatalogTemplateId = provider == CommunicationProvider.WhatsAppApi ? catalogTemplateId : null;
            // Stored as the enum's name, which GetAsync parses back.
            settings.Provider = provider.ToString();
        }, cancellationToken);
        // Written after the row is saved and through a different store, so the two writes are
        // separate; a blank name is stored as null.
        await settingsStore.SetAsync(MobileHeaderKey, string.IsNullOrWhiteSpace(mobileHeaderName) ? null : mobileHeaderName!.Trim(), cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Folder, headers and template ids stay in the row so ResumeAutoSendAsync can turn the watch
    /// back on; only the flag and the last-seen file and time change.
    /// </summary>
    public Task StopAutoSendAsync(CancellationToken cancellationToken = default) =>
        UpdateAsync(settings =>
        {
            settings.AutoSendEnabled = false;
            settings.LastSeenFileName = null;
            settings.LastProcessedUtc = null;
        }, cancellationToken);

    public async Task<Result> ResumeAutoSendAsync(CancellationToken cancellationToken = default)
    {
        var current = await GetAsync(cancellationToken);
        // IsConfigured needs a saved folder and at least one header, both of which
        // EnableAutoSendAsync writes.
        if (!current.IsConfigured)
            return Result.Failure(new Error("auto_send_not_configured", "Auto Send is not set up yet. Turn it on from a One-Time Send first.", ErrorType.Business));

        // The folder is prepared again because it may have been removed or become unwritable since
        // it was saved.
        var folder = await PrepareFolderAsync(current.WatchFolderPath!, cancellationToken);
        if (folder.IsFailure)
            return folder;

        // Only the flag changes; the stored folder stays as saved rather than being replaced by
        // the path returned above.
        await UpdateAsync(settings => settings.AutoSendEnabled = true, cancellationToken);
        return Result.Success();
    }

    public async Task<Result> UpdateWatchFolderAsync(string watchFolderPath, CancellationToken cancellationToken = default)
    {
        if (!(await GetAsync(cancellationToken)).IsConfigured)
            return Result.Failure(new Error("auto_send_not_configured", "Auto Send is not set up yet. Turn it on from a One-Time Send first.", ErrorType.Business));

        var folder = await PrepareFolderAsync(watchFolderPath, cancellationToken);
        if (folder.IsFailure)
            return folder;

        // Stores the full path returned by PrepareFolderAsync, not the text passed in.
        await UpdateAsync(settings => settings.WatchFolderPath = folder.Value, cancellationToken);
        return Result.Success();
    }

    public Task MarkProcessedAsync(string fileName, DateTimeOffset processedUtc, CancellationToken cancellationToken = default) =>
        UpdateAsync(settings =>
        {
            settings.LastSeenFileName = fileName;
            settings.LastProcessedUtc = processedUtc;
        }, cancellationToken);

    /// <summary>
    /// Creates the folder and its processed/rejected subfolders up front, so a path that cannot be
    /// written is refused now rather than failing on the first dropped file.
    /// </summary>
    private async Task<Result<string>> PrepareFolderAsync(string watchFolderPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(watchFolderPath))
            return Result.Failure<string>(new Error(ErrorCodes.Validation, "Choose a folder for Auto Send.", ErrorType.Validation));

        // The subfolder names come from the stored row, so they follow what is saved rather than
        // the DTO's property defaults.
        var current = await GetAsync(cancellationToken);
        try
        {
            // Surrounding spaces are trimmed, and GetFullPath resolves a relative path against the
            // process's current directory.
            var folder = Path.GetFullPath(watchFolderPath.Trim());
            // CreateDirectory also creates the watch folder itself and any missing parents, and
            // does nothing for folders that already exist.
            Directory.CreateDirectory(Path.Combine(folder, current.ProcessedSubfolderName));
            Directory.CreateDirectory(Path.Combine(folder, current.RejectedSubfolderName));
            return Result.Success(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the listed IO, access and path errors become a validation failure carrying the
            // system message; any other exception propagates.
            return Result.Failure<string>(new Error("auto_send_folder_invalid", $"The Auto Send folder could not be prepared: {ex.Message}", ErrorType.Validation));
        }
    }

    private async Task UpdateAsync(Action<OneTimeSendWatchSettings> change, CancellationToken cancellationToken)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // A missing row is added on the first write, so callers never create it themselves.
        var settings = await db.OneTimeSendWatchSettings.FirstOrDefaultAsync(item => item.Id == OneTimeSendWatchSettings.SingletonId, cancellationToken);
        if (settings is null)
        {
            settings = new OneTimeSendWatchSettings();
            db.OneTimeSendWatchSettings.Add(settings);
        }

        // The change runs on the tracked entity, so SaveChangesAsync writes only the columns it
        // altered, or inserts the new row.
        change(settings);
        await db.SaveChangesAsync(cancellationToken);
    }
}
