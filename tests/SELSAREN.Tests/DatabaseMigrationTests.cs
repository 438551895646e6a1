using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;

namespace SELSAREN.Tests;

/// <summary>
/// The start migrates the database before anything else runs; every mapped table and column must
/// exist afterwards, and a second start must find nothing to do.
/// </summary>
public sealed class DatabaseMigrationTests : IDisposable
{
    /// <summary>
    /// A fresh GUID gives each test instance its own file, so runs never share a database.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "flowdesk-migrate-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open. Clearing the pools releases it so the
        // delete can go through.
        SqliteConnection.ClearAllPools();
        File.Delete(_file);
    }

    [Fact]
    public async Task New_file_gets_every_mapped_table_and_a_second_run_changes_nothing()
    {
        var connectionString = $"Data Source={_file}";
        await DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString);
        // This size is the baseline that the final assertion compares against after the second,
        // no-op run.
        var firstSize = new FileInfo(_file).Length;
        await DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString);

        using var context = new DesktopDbContext(new DbContextOptionsBuilder<DesktopDbContext>().UseSqlite(connectionString).Options);
        Assert.Empty(await context.Database.GetPendingMigrationsAsync());
        // The count is tied to the migrations that exist now, so adding a migration means changing
        // the 2.
        Assert.Equal(2, (await context.Database.GetAppliedMigrationsAsync()).Count());

        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        foreach (var entityType in context.Model.GetEntityTypes())
        {
            var table = entityType.GetTableName();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
            var columns = new HashSet<string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(reader.GetString(0));
                }
            }

            foreach (var property in entityType.GetProperties())
            {
                Assert.True(columns.Contains(property.GetColumnName()), $"{table}.{property.GetColumnName()} is missing");
            }
        }

        Assert.Equal(firstSize, new FileInfo(_file).Length);
    }
}
