/*
 * Reads a stored machine identity out of a SQLite database file without writing to it, returning
 * null when the file is missing, the query raises a SqliteException, or the value is blank.
 */
using Microsoft.Data.Sqlite;

namespace SELSAREN.Desktop.Infrastructure;

/// <summary>
/// Read-only extraction of the machine identity out of the development database
/// (%LocalAppData%\FlowDesk-dev\flowdesk.desktop.db). Kept separate from MachineIdentityStore.
/// </summary>
internal static class MachineIdentityMigration
{
    /// <summary>Reads LocalDeviceState.MachineIdentity from %LocalAppData%\FlowDesk-dev\flowdesk.desktop.db; null when absent/unreadable.</summary>
    public static string? TryReadFromDevDatabase(string? localAppData = null)
    {
        // When no folder is passed, the current user's local application data folder becomes the
        // base of the dev database path.
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return TryReadFromDatabase(Path.Combine(localAppData, "FlowDesk-dev", "flowdesk.desktop.db"));
    }

    internal static string? TryReadFromDatabase(string databasePath)
    {
        if (!File.Exists(databasePath))
        {
            return null;
        }

        try
        {
            using var connection = new SqliteConnection($"Data Source={databasePath}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                                  SELECT MachineIdentity
                                  FROM LocalDeviceState
                                  WHERE Id = 1
                                  LIMIT 1
                                  """;
            // ExecuteScalar yields null when no row has Id 1, and the 'as string' cast also turns
            // a non-text column value into null, so both cases end in a null result.
            var value = command.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (SqliteException)
        {
            return null;
        }
    }
}
