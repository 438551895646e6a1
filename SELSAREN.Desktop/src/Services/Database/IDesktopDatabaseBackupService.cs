/*
 * Reports the local database file path and backs the database up to, or restores it from, a chosen
 * file.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Database;

public interface IDesktopDatabaseBackupService
{
    string GetDatabasePath();
    Task<Result<string>> BackupAsync(string destinationFilePath, CancellationToken cancellationToken = default);
    Task<Result> RestoreAsync(string sourceFilePath, CancellationToken cancellationToken = default);
}
