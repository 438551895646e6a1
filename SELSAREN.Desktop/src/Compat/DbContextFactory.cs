using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.EntityFrameworkCore;

/// <summary>
/// EF Core 3.1, the newest that runs on .NET Framework, has no context factory; this is the part of
/// the later one that the services use: a singleton that hands out short-lived contexts.
/// </summary>
public interface IDbContextFactory<TContext>
    where TContext : DbContext
{
    TContext CreateDbContext();
}

public static class DbContextFactoryExtensions
{
    public static Task<TContext> CreateDbContextAsync<TContext>(
        this IDbContextFactory<TContext> factory,
        CancellationToken cancellationToken = default)
        where TContext : DbContext
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(factory.CreateDbContext());
    }

    public static IServiceCollection AddDbContextFactory<TContext>(
        this IServiceCollection services,
        Action<DbContextOptionsBuilder> optionsAction,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
        where TContext : DbContext
    {
        services.Add(new ServiceDescriptor(
            typeof(IDbContextFactory<TContext>),
            _ =>
            {
                var builder = new DbContextOptionsBuilder<TContext>();
                optionsAction(builder);
                return new OptionsDbContextFactory<TContext>(builder.Options);
            },
            lifetime));
        return services;
    }

    /// <summary>
    /// SQLite stores decimals as text, so a precision has nothing to set there.
    /// </summary>
    public static Metadata.Builders.PropertyBuilder<TProperty> HasPrecision<TProperty>(
        this Metadata.Builders.PropertyBuilder<TProperty> builder,
        int precision,
        int scale) => builder;

    private sealed class OptionsDbContextFactory<TContext>(DbContextOptions<TContext> options) : IDbContextFactory<TContext>
        where TContext : DbContext
    {
        public TContext CreateDbContext() => (TContext)Activator.CreateInstance(typeof(TContext), options)!;
    }
}
