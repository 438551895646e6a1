/*
 * Stores the Master and Renewal auto-import watches, one database row each under a fixed id chosen
 * by IdOf, and reads them back as DTOs. Every write goes through SaveAsync, which loads or adds
 * the row, applies a change delegate, and saves only when that delegate reports success. Enabling,
 * resuming and moving the folder also create the processed and rejected subfolders through
 * EnsureFolders, so a folder that cannot be used leaves the stored watch unchanged. Stored headers
 * and column overrides are kept as JSON text and parsed on each read.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// Keeps the Master and Renewal watches in their fixed rows, created on first save, so the import
/// screen, Settings and the folder watcher all read one state.
/// </summary>
public sealed class ImportWatchSettingsService : IImportWatchSettingsService
{
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public ImportWatchSettingsService(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<ImportWatchSettingsDto> GetAsync(LicImportMode mode, CancellationToken cancellationToken = default)
    {
        // Each call creates and disposes its own context from the factory, so no context is shared
        // between calls.
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var id = IdOf(mode);
        var row = await db.ImportWatchSettings.AsNoTracking().FirstOrDefaultAsync(entry => entry.Id == id, cancellationToken);
        // A mode never saved reads as a default DTO: not enabled, no folder, no headers, and the
        // "_processed" and "_rejected" subfolder names.
        return row is null ? new ImportWatchSettingsDto { Mode = mode } : ToDto(row);
    }

    public async Task<IReadOnlyList<ImportWatchSettingsDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Only saved rows come back, so a mode never saved is absent here and the watcher has
        // nothing to poll for it.
        var rows = await db.ImportWatchSettings.AsNoTracking().ToListAsync(cancellationToken);
        return rows.Select(ToDto).ToList();
    }

    public Task<Result> EnableAutoImportAsync(
        LicImportMode mode,
        string watchFolderPath,
        string fileExtension,
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<string, string> columnOverrides,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(watchFolderPath))
        {
            return Task.FromResult(Result.Failure(new Error(ErrorCodes.Validation, "Choose a folder for Auto Import.", ErrorType.Validation)));
        }

        return SaveAsync(mode, row =>
        {
            // Example: " D:\Drop " is stored as "D:\Drop".
            row.WatchFolderPath = watchFolderPath.Trim();
            // Stored without its dot, as the Auto Send watch stores it.
            row.FileExtension = string.IsNullOrWhiteSpace(fileExtension) ? null : fileExtension.Trim().TrimStart('.');
            // These headers are what ResumeAutoImportAsync requires to be present and what the
            // watcher checks each new file's headers against.
            row.PersistedHeadersJson = JsonSerializer.Serialize(headers);
            row.ColumnOverridesJson = JsonSerializer.Serialize(columnOverrides);
            row.AutoImportEnabled = true;
            // The subfolders are created before anything is saved; if that fails, the new folder,
            // headers and overrides are not written either.
            return EnsureFolders(row);
        }, cancellationToken);
    }

    public Task StopAutoImportAsync(LicImportMode mode, CancellationToken cancellationToken = default) =>
        SaveAsync(mode, row =>
        {
            // Only the flag changes; the folder, headers and overrides stay, so
            // ResumeAutoImportAsync can turn the watch back on.
            row.AutoImportEnabled = false;
            return Result.Success();
        }, cancellationToken);

    /// <summary>
    /// Only a watch that has been set up by an import can resume: without the saved headers the
    /// watcher could not tell which files belong to it.
    /// </summary>
    public Task<Result> ResumeAutoImportAsync(LicImportMode mode, CancellationToken cancellationToken = default) =>
        SaveAsync(mode, row =>
        {
            // A stored empty JSON array counts as not set up, the same as a missing folder.
            if (string.IsNullOrWhiteSpace(row.WatchFolderPath) || ReadHeaders(row.PersistedHeadersJson).Count == 0)
            {
                return Result.Failure(new Error(
                    ErrorCodes.Validation,
                    "Auto Import is not set up for this import type. Import a file with Auto Import ticked first.",
                    ErrorType.Validation));
            }

            row.AutoImportEnabled = true;
            return EnsureFolders(row);
        }, cancellationToken);

    public Task<Result> UpdateWatchFolderAsync(LicImportMode mode, string watchFolderPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(watchFolderPath))
        {
            return Task.FromResult(Result.Failure(new Error(ErrorCodes.Validation, "Choose a folder for Auto Import.", ErrorType.Validation)));
        }

        return SaveAsync(mode, row =>
        {
            // The enabled flag, headers and overrides are left as they were.
            row.WatchFolderPath = watchFolderPath.Trim();
            return EnsureFolders(row);
        }, cancellationToken);
    }

    public Task MarkProcessedAsync(
        LicImportMode mode,
        string fileName,
        DateTimeOffset processedUtc,
        CancellationToken cancellationToken = default) =>
        SaveAsync(mode, row =>
        {
            // Only the latest file is remembered: marking "b.csv" after "a.csv" replaces it, so
            // the watcher's WasProcessed check no longer covers "a.csv".
            row.LastSeenFileName = fileName;
            row.LastProcessedUtc = processedUtc;
            return Result.Success();
        }, cancellationToken);

    /// <summary>
    /// Nothing is written when the change fails, so a folder that cannot be created leaves the
    /// stored watch as it was.
    /// </summary>
    private async Task<Result> SaveAsync(LicImportMode mode, Func<ImportWatchSettings, Result> change, CancellationToken cancellationToken)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var id = IdOf(mode);
        var row = await db.ImportWatchSettings.FirstOrDefaultAsync(entry => entry.Id == id, cancellationToken);
        if (row is null)
        {
            // The new row is only added to the context; it reaches the database only if the change
            // succeeds and SaveChangesAsync runs.
            row = new ImportWatchSettings { Id = id, Mode = (int)mode };
            db.ImportWatchSettings.Add(row);
        }

        // The delegate edits the tracked row in memory; nothing is persisted until
        // SaveChangesAsync.
        var result = change(row);
        if (result.IsSuccess)
        {
            // On failure the context is disposed with its pending edits, including a newly added
            // row, so they are discarded.
            await db.SaveChangesAsync(cancellationToken);
        }

        return result;
    }

    private static Result EnsureFolders(ImportWatchSettings row)
    {
        try
        {
            // CreateDirectory does nothing for a folder that already exists, so enabling or
            // resuming again is harmless.
            Directory.CreateDirectory(Path.Combine(row.WatchFolderPath!, row.ProcessedSubfolderName));
            Directory.CreateDirectory(Path.Combine(row.WatchFolderPath!, row.RejectedSubfolderName));
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these exception types become a validation failure; any other exception
            // propagates out of SaveAsync.
            return Result.Failure(new Error(ErrorCodes.Validation, $"The watch folder could not be used: {ex.Message}", ErrorType.Validation));
        }
    }

    /// <summary>
    /// Every mode other than Renewal shares the Master row.
    /// </summary>
    private static Guid IdOf(LicImportMode mode) =>
        mode == LicImportMode.Renewal ? ImportWatchSettings.RenewalId : ImportWatchSettings.MasterId;

    /// <summary>
    /// A stored JSON "null" deserializes to null and reads as an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadHeaders(string json) =>
        JsonSerializer.Deserialize<List<string>>(json) ?? [];

    /// <summary>
    /// Overrides are rebuilt with a case-insensitive comparer, so "email" and "Email" look up the
    /// same entry; a stored JSON "null" gives an empty map.
    /// </summary>
    private static ImportWatchSettingsDto ToDto(ImportWatchSettings row) => new()
    {
        Mode = (LicImportMode)row.Mode,
        AutoImportEnabled = row.AutoImportEnabled,
        WatchFolderPath = row.WatchFolderPath,
        FileExtension = row.FileExtension,
        PersistedHeaders = ReadHeaders(row.PersistedHeadersJson),
        ColumnOverrides = new Dictionary<string, string>(
            JsonSerializer.Deserialize<Dictionary<string, string>>(row.ColumnOverridesJson) ?? [],
            StringComparer.OrdinalIgnoreCase),
        LastSeenFileName = row.LastSeenFileName,
        LastProcessedUtc = row.LastProcessedUtc,
        ProcessedSubfolderName = row.ProcessedSubfolderName,
        RejectedSubfolderName = row.RejectedSubfolderName
    };
}
