/*
 * Builds the desktop SQLite connection string. The overloads chain downward: the first resolves a
 * default runtime profile, and the second adds the user's local application data folder. The last
 * reads the "Desktop" connection string, or falls back to the profile's database path, expands its
 * path tokens and passes the result to Enhance. GetDatabaseFilePath reads the data source back out
 * of a finished string.
 */
using SELSAREN.Desktop.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

internal static class DesktopSqliteConnection
{
    private const int DefaultBusyTimeoutSeconds = 30;

    public static string ResolveFromConfiguration(IConfiguration configuration)
    {
        var profile = DesktopRuntimeProfile.Resolve(null, null);
        return ResolveFromConfiguration(configuration, profile);
    }

    public static string ResolveFromConfiguration(IConfiguration configuration, DesktopRuntimeProfile profile)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return ResolveFromConfiguration(configuration, profile, localAppData);
    }

    public static string ResolveFromConfiguration(
        IConfiguration configuration,
        DesktopRuntimeProfile profile,
        string localAppData)
    {
        var raw = configuration.GetConnectionString("Desktop")
            ?? $"Data Source={profile.DatabasePath}";
        // Both replacement values use forward slashes, so an expanded path does not mix separators
        // with the "/" in the tokens.
        var flowDeskFolder = profile.DataFolder.Replace('\\', '/');
        var localAppDataNorm = localAppData.Replace('\\', '/');
        // Order matters: the specific "{LocalAppData}/FlowDesk" and "/SELSAREN" forms map to the
        // profile data folder before the generic token is replaced, and an old database file name
        // is rewritten to the current name.
        var expanded = raw
            .Replace("{LocalAppData}/FlowDesk", flowDeskFolder, StringComparison.OrdinalIgnoreCase)
            .Replace("{LocalAppData}/SELSAREN", flowDeskFolder, StringComparison.OrdinalIgnoreCase)
            .Replace("selsaren.desktop.db", "flowdesk.desktop.db", StringComparison.OrdinalIgnoreCase)
            .Replace("{LocalAppData}", localAppDataNorm, StringComparison.OrdinalIgnoreCase);

        return Enhance(expanded);
    }

    public static string Enhance(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        // A missing or zero timeout gets 30 seconds; a positive timeout already in the string is
        // kept as given.
        if (builder.DefaultTimeout <= 0)
        {
            builder.DefaultTimeout = DefaultBusyTimeoutSeconds;
        }

        return builder.ConnectionString;
    }

    public static string GetDatabaseFilePath(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        return builder.DataSource;
    }
}
