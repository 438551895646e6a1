/*
 * Async string key-value store for app settings; the setter accepts a null value.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence;

public interface IAppSettingsStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);
}
