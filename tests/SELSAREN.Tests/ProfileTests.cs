/*
 * Checks without a host how the desktop program decides where its data lives.
 * DesktopRuntimeProfile.Resolve classifies a program folder against a local-app-data root. The
 * Sqlite connection string's tokens are then expanded against that profile. The legacy migrator
 * copies an old profile folder only once. Every test works under its own temporary root, which
 * Dispose removes.
 */
using Microsoft.Extensions.Configuration;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Shared.Runtime;

namespace SELSAREN.Tests;

/// <summary>
/// Where the program keeps its data: the database path from configuration and the move of an old
/// SELSAREN profile into FlowDesk.
/// </summary>
public sealed class ProfileTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "flowdesk-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void Connection_string_tokens_expand_to_the_profile_folder_and_current_file_name()
    {
        // A bin folder that is not the installed App path resolves to the development profile.
        var profile = DesktopRuntimeProfile.Resolve(Path.Combine(_root, "bin"), _root);
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Desktop"] = "Data Source={LocalAppData}/SELSAREN/selsaren.desktop.db" })
            .Build();

        // The configured path names the legacy folder and file, yet the resolved path uses the
        // profile's data folder and the current database file name.
        var connectionString = DesktopSqliteConnection.ResolveFromConfiguration(configuration, profile, _root);

        Assert.Equal(DesktopProfileKind.Development, profile.Kind);
        Assert.Equal(
            Path.Combine(_root, "FlowDesk-dev").Replace('\\', '/') + "/flowdesk.desktop.db",
            DesktopSqliteConnection.GetDatabaseFilePath(connectionString));
        // Microsoft.Data.Sqlite gives DefaultTimeout in seconds, so the resolved string also
        // carries a 30-second command timeout.
        Assert.Equal(30, new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DefaultTimeout);
    }

    [Fact]
    public void Installed_profile_is_only_the_app_folder_under_local_app_data()
    {
        // A program folder named App directly under the root's program folder counts as installed,
        // and the data folder is its parent.
        var installed = DesktopRuntimeProfile.Resolve(Path.Combine(_root, "FlowDesk", "App"), _root);

        Assert.Equal(DesktopProfileKind.Installed, installed.Kind);
        Assert.Equal(Path.Combine(_root, "FlowDesk"), installed.DataFolder);
    }

    [Fact]
    public void Legacy_profile_is_copied_once_and_its_database_renamed()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_root, "SELSAREN"));
        File.WriteAllText(Path.Combine(legacy.FullName, "selsaren.desktop.db"), "db");
        Directory.CreateDirectory(Path.Combine(legacy.FullName, "App"));
        File.WriteAllText(Path.Combine(legacy.FullName, "App", "FlowDesk.Desktop.exe"), "exe");

        // The second call, made after the legacy database changed, must not copy again, so the
        // target keeps the first contents.
        LegacyProfileMigrator.MigrateLocalAppDataIfNeeded(_root);
        File.WriteAllText(Path.Combine(legacy.FullName, "selsaren.desktop.db"), "newer");
        LegacyProfileMigrator.MigrateLocalAppDataIfNeeded(_root);

        var target = Path.Combine(_root, "FlowDesk");
        Assert.Equal("db", File.ReadAllText(Path.Combine(target, "flowdesk.desktop.db")));
        // The database exists only under its new name, and the legacy App folder is not copied.
        Assert.False(File.Exists(Path.Combine(target, "selsaren.desktop.db")));
        Assert.False(Directory.Exists(Path.Combine(target, "App")));
    }
}
