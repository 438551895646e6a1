/*
 * Loads and saves a single LocalDeviceState; the nullable get result allows for nothing being
 * stored yet.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

public interface ILocalDeviceStateStore
{
    Task<LocalDeviceState?> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LocalDeviceState state, CancellationToken cancellationToken = default);
}
