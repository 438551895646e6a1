/*
 * Applies pending EF Core migrations to the desktop SQLite database. It first adds a busy timeout
 * to the connection string. It then removes any row left in the migration lock table, so
 * MigrateAsync does not wait on a lock from an earlier run. Migrations run on a context built here
 * with a longer command timeout, and connection pools are cleared afterwards. The lock helpers
 * share one raw SqliteConnection and plain SQL, so they work without a context or model.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

internal static class DesktopDatabaseMigrator
{
    /// <summary>
    /// Seconds that each migration SQL command may run before it times out.
    /// </summary>
    private const int MigrationCommandTimeoutSeconds = 120;

    public static async Task ApplyPendingMigrationsAsync(
        string connectionString,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        // Enhance adds a default busy timeout when the string has none, so the lock cleanup and
        // the migration wait on a locked file instead of failing at once.
        connectionString = DesktopSqliteConnection.Enhance(connectionString);
        // Must run before MigrateAsync, which would otherwise wait on a lock row that no live
        // process will remove.
        await ClearAbandonedMigrationLockAsync(connectionString, logger, cancellationToken).ConfigureAwait(false);

        logger?.LogInformation("Applying pending desktop database migrations.");
        var options = new DbContextOptionsBuilder<DesktopDbContext>()
            .UseSqlite(connectionString, sqlite => sqlite.CommandTimeout(MigrationCommandTimeoutSeconds))
            .Options;

        // Built directly rather than from the application factory, so the longer command timeout
        // applies only to this migration context.
        using var context = new DesktopDbContext(options);
        await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        // Closes pooled connections opened during migration, so none stays open on the database
        // file afterwards.
        SqliteConnection.ClearAllPools();
        logger?.LogInformation("Desktop database migrations are up to date.");
    }

    /// <summary>
    /// Removes a stale migration lock left behind by a crashed prior session.
    /// </summary>
    internal static async Task ClearAbandonedMigrationLockAsync(
        string connectionString,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // A database without the lock table, such as a new file, has nothing to clear.
        if (!await LockTableExistsAsync(connection, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // No timestamp in row Id 1 is taken to mean no lock is held, and nothing is deleted.
        var timestamp = await TryReadLockTimestampAsync(connection, cancellationToken).ConfigureAwait(false);
        if (!timestamp.HasValue)
        {
            return;
        }

        using var deleteCommand = connection.CreateCommand();
        // Deletes every row in the lock table, whatever the age of the timestamp that was read.
        deleteCommand.CommandText = "DELETE FROM \"__EFMigrationsLock\";";
        var deleted = await deleteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        if (deleted > 0)
        {
            logger?.LogWarning(
                "Cleared abandoned EF migration lock held since {LockTimestamp:O}.",
                timestamp);
        }
    }

    private static async Task<bool> LockTableExistsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE type = 'table' AND name = '__EFMigrationsLock';
            """;
        // COUNT(*) comes back boxed as an integer; Convert.ToInt64 turns it into a long for the
        // comparison.
        var count = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        return count > 0;
    }

    private static async Task<DateTimeOffset?> TryReadLockTimestampAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT "Timestamp" FROM "__EFMigrationsLock" WHERE "Id" = 1 LIMIT 1;
            """;

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        if (value is null or DBNull)
        {
            return null;
        }

        // Parsed with the invariant culture so the result does not depend on the machine's locale;
        // text that is not a date makes Parse throw a FormatException, which ends the cleanup.
        return DateTimeOffset.Parse(
            value.ToString()!,
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
