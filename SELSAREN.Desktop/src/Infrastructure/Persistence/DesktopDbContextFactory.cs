/*
 * Builds a DesktopDbContext for EF Core design-time tools. It ignores its arguments and points at
 * a fixed local design database file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

public sealed class DesktopDbContextFactory : IDesignTimeDbContextFactory<DesktopDbContext>
{
    public DesktopDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<DesktopDbContext>()
            .UseSqlite("Data Source=selsaren.desktop.design.db")
            .Options;

        return new DesktopDbContext(options);
    }
}
