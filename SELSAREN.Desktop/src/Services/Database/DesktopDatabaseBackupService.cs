/*
 * Backs up and restores the local SQLite database whose path comes from the configured connection
 * string. BackupAsync takes a snapshot through SQLite's online backup API, either straight into
 * the destination file or, for a .zip destination, into a temp .db that is then zipped and
 * deleted. RestoreAsync accepts a .db or .zip, extracts a zip to a temp file, checks the SQLite
 * header, takes a timestamped safety backup of the live file through BackupAsync, clears
 * connection pools and sidecar files, then copies the candidate over the live file. Most failures
 * are logged and returned as Result errors.
 */
using System.IO.Compression;
using SELSAREN.Shared.Results;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.Database;

public sealed class DesktopDatabaseBackupService(
    IConfiguration configuration,
    DesktopRuntimeProfile profile,
    ILogger<DesktopDatabaseBackupService> logger) : IDesktopDatabaseBackupService
{
    /// <summary>
    /// The 16-byte header every SQLite 3 database file starts with: the ASCII text "SQLite format
    /// 3" followed by a NUL byte.
    /// </summary>
    private static ReadOnlySpan<byte> SqliteHeader => "SQLite format 3\0"u8;
    private const int SqliteHeaderLength = 16;

    /// <summary>
    /// Reads the Data Source from the resolved connection string; GetFullPath makes a relative
    /// source absolute against the current working directory.
    /// </summary>
    public string GetDatabasePath()
    {
        var builder = new SqliteConnectionStringBuilder(ResolveConnectionString());
        return Path.GetFullPath(builder.DataSource);
    }

    public async Task<Result<string>> BackupAsync(string destinationFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(destinationFilePath))
            return Result.Failure<string>(ValidationError("Backup file path is required."));

        var databasePath = GetDatabasePath();
        if (!File.Exists(databasePath))
            return Result.Failure<string>(new Error("database_backup_failed", "The local database file was not found.", ErrorType.NotFound));

        // Trimmed and made absolute so the extension check, the folder creation and the returned
        // path all use the same full path.
        var normalizedDestination = Path.GetFullPath(destinationFilePath.Trim());
        var directory = Path.GetDirectoryName(normalizedDestination);
        // GetDirectoryName yields null for a root path, which is rejected here.
        if (string.IsNullOrWhiteSpace(directory))
            return Result.Failure<string>(ValidationError("Backup destination folder is invalid."));

        // This runs before the try, so an I/O error here surfaces as an exception instead of a
        // failed Result.
        Directory.CreateDirectory(directory);

        try
        {
            // The check ignores case, so "backup.ZIP" is zipped; any other extension gets a plain
            // database copy.
            if (normalizedDestination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A GUID in N format gives 32 hex digits, so concurrent backups never share a temp
                // file; the finally removes it whether zipping succeeds or throws.
                var tempDbPath = Path.Combine(Path.GetTempPath(), $"selsaren-backup-{Guid.NewGuid():N}.db");
                try
                {
                    await WriteZipBackupAsync(tempDbPath, databasePath, normalizedDestination, cancellationToken);
                }
                finally
                {
                    if (File.Exists(tempDbPath))
                        File.Delete(tempDbPath);
                }
                logger.LogInformation("Database backup written to zip {Destination}", normalizedDestination);
                return Result.Success(normalizedDestination);
            }

            await CopyDatabaseAsync(databasePath, normalizedDestination, cancellationToken);
            logger.LogInformation("Database backup written to {Destination}", normalizedDestination);
            return Result.Success(normalizedDestination);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Database backup failed.");
            // The exception detail goes only to the log; callers see a generic system error.
            return Result.Failure<string>(new Error(
                "database_backup_failed",
                "The database backup could not be created.",
                ErrorType.System));
        }
    }

    public async Task<Result> RestoreAsync(string sourceFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourceFilePath))
            return Result.Failure(ValidationError("Restore file path is required."));

        var normalizedSource = Path.GetFullPath(sourceFilePath.Trim());
        if (!File.Exists(normalizedSource))
            return Result.Failure(new Error("database_restore_failed", "The selected backup file was not found.", ErrorType.NotFound));

        // Tracked apart from restoreCandidatePath so the finally deletes only a file this method
        // extracted, never the user's own source file.
        string? extractedTempPath = null;
        string restoreCandidatePath;
        try
        {
            if (normalizedSource.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                extractedTempPath = await ExtractDatabaseFromZipAsync(normalizedSource, cancellationToken);
                restoreCandidatePath = extractedTempPath;
            }
            else
            {
                restoreCandidatePath = normalizedSource;
            }

            // For a zip this checks the extracted entry, so a zip holding a non-SQLite .db is
            // rejected before the live database is touched.
            if (!IsSqliteDatabase(restoreCandidatePath))
            {
                return Result.Failure(
                    new Error("database_restore_failed", "The selected file is not a valid SQLite database.", ErrorType.Validation));
            }

            var databasePath = GetDatabasePath();
            Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);

            // Always safety-backup before overwriting the live database.
            if (File.Exists(databasePath))
            {
                // The name is the live path plus a local timestamp to the second and ".bak"; it
                // does not end in .zip, so BackupAsync makes a plain copy. Two restores in the
                // same second reuse the name, and CopyDatabaseAsync deletes the older file first.
                var safetyBackupPath = $"{databasePath}.{DateTime.Now:yyyyMMddHHmmss}.bak";
                // If the safety copy fails, the restore stops here and the live database is left
                // untouched.
                var safetyResult = await BackupAsync(safetyBackupPath, cancellationToken);
                if (safetyResult.IsFailure)
                {
                    return Result.Failure(new Error(
                        "database_restore_failed",
                        "Could not create a safety backup of the current database before restore.",
                        ErrorType.System));
                }

                logger.LogInformation("Pre-restore safety backup created at {BackupPath}", safetyResult.Value);
            }

            // Clearing the pools closes idle pooled connections so their file handles do not block
            // the deletes below.
            ReleaseDatabaseConnections();
            // Removes the old database's WAL and shared-memory files so they are not paired with
            // the restored file.
            DeleteSidecarFiles(databasePath);
            if (File.Exists(databasePath))
                File.Delete(databasePath);

            // A plain file copy; the candidate was only header-checked, never opened as a
            // database.
            File.Copy(restoreCandidatePath, databasePath, overwrite: true);
            // Repeated after the copy so the restored file starts with no sidecar files at all.
            DeleteSidecarFiles(databasePath);

            // Ensure any lingering pooled handles are released after copy.
            ReleaseDatabaseConnections();

            logger.LogInformation("Database restored from {SourcePath}", normalizedSource);
            return Result.Success();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Database restore failed.");
            return Result.Failure(new Error(
                "database_restore_failed",
                "The database restore could not be completed.",
                ErrorType.System));
        }
        finally
        {
            // Runs on every exit, including the early return for an invalid header.
            if (!string.IsNullOrWhiteSpace(extractedTempPath) && File.Exists(extractedTempPath))
                File.Delete(extractedTempPath);
        }
    }

    private string ResolveConnectionString()
    {
        return DesktopSqliteConnection.ResolveFromConfiguration(configuration, profile);
    }

    /// <summary>
    /// Deletes any existing destination, then uses SQLite's online backup to copy a consistent
    /// snapshot from an open source connection. The destination connection turns pooling off so no
    /// pooled handle keeps the backup file open.
    /// </summary>
    private static async Task CopyDatabaseAsync(string sourceDatabasePath, string destinationDatabasePath, CancellationToken cancellationToken)
    {
        if (File.Exists(destinationDatabasePath))
            File.Delete(destinationDatabasePath);

        using var sourceConnection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = sourceDatabasePath }.ToString());
        await sourceConnection.OpenAsync(cancellationToken);

        using var destinationConnection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = destinationDatabasePath, Pooling = false }.ToString());
        await destinationConnection.OpenAsync(cancellationToken);

        sourceConnection.BackupDatabase(destinationConnection);
        ReleaseDatabaseConnections();
    }

    /// <summary>
    /// Snapshots the live database into the temp file first, so the archive holds a consistent copy
    /// instead of the raw live file.
    /// </summary>
    private static async Task WriteZipBackupAsync(string tempDbPath, string databasePath, string zipPath, CancellationToken cancellationToken)
    {
        // Single-file restore should retain committed WAL content without forcing a checkpoint.
        if (File.Exists(tempDbPath))
            File.Delete(tempDbPath);

        await CopyDatabaseAsync(databasePath, tempDbPath, cancellationToken);

        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // CreateNew follows the delete above and throws if a file has reappeared at that path.
        using var zipStream = new FileStream(zipPath, FileMode.CreateNew);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);
        // The entry is named after the temp file, so it ends in ".db", which is what
        // ExtractDatabaseFromZipAsync looks for.
        var entry = archive.CreateEntry(Path.GetFileName(tempDbPath), CompressionLevel.Optimal);
        using var entryStream = entry.Open();
        using var dbStream = new FileStream(tempDbPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The using declarations dispose in reverse order: the entry stream closes, then the
        // archive writes its directory, then the zip file closes.
        await dbStream.CopyToAsync(entryStream, cancellationToken);
    }

    /// <summary>
    /// Takes the first non-empty entry whose name ends in ".db" and ignores the rest; with none it
    /// throws, which RestoreAsync reports as a generic failure. The caller owns the returned temp
    /// file and must delete it.
    /// </summary>
    private static async Task<string> ExtractDatabaseFromZipAsync(string zipPath, CancellationToken cancellationToken)
    {
        using var zipStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
        var dbEntry = archive.Entries.FirstOrDefault(entry =>
                          entry.FullName.EndsWith(".db", StringComparison.OrdinalIgnoreCase) && entry.Length > 0)
                      ?? throw new InvalidOperationException("The zip archive does not contain a .db file.");

        var extractedPath = Path.Combine(Path.GetTempPath(), $"selsaren-restore-{Guid.NewGuid():N}.db");
        using var entryStream = dbEntry.Open();
        using var outputStream = new FileStream(extractedPath, FileMode.CreateNew);
        await entryStream.CopyToAsync(outputStream, cancellationToken);
        return extractedPath;
    }

    /// <summary>
    /// A file shorter than 16 bytes, or one whose first 16 bytes differ, is rejected; only the
    /// header is checked, not the rest of the file.
    /// </summary>
    private static bool IsSqliteDatabase(string path)
    {
        Span<byte> header = stackalloc byte[SqliteHeaderLength];
        using var stream = File.OpenRead(path);
        var read = stream.Read(header);
        return read >= SqliteHeaderLength && header.SequenceEqual(SqliteHeader);
    }

    /// <summary>
    /// SQLite in WAL mode keeps these two files next to the database, named by adding "-wal" and
    /// "-shm".
    /// </summary>
    private static void DeleteSidecarFiles(string databasePath)
    {
        var walPath = databasePath + "-wal";
        var shmPath = databasePath + "-shm";

        if (File.Exists(walPath))
            File.Delete(walPath);
        if (File.Exists(shmPath))
            File.Delete(shmPath);
    }

    private static void ReleaseDatabaseConnections()
    {
        // Clears every SQLite pool in the process, not only pools opened by this service.
        SqliteConnection.ClearAllPools();
    }

    private static Error ValidationError(string message)
    {
        // All validation errors share the "database_backup_failed" code, including those raised by
        // RestoreAsync.
        return new Error("database_backup_failed", message, ErrorType.Validation);
    }
}
