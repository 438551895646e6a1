/*
 * Keeps one device-state row, fixed at Id 1, in the desktop database. GetAsync always returns a
 * state and inserts a default row the first time the table is empty. SaveAsync either inserts the
 * given object as that row or copies four fields onto the stored one. Each call uses its own
 * short-lived context, so returned objects are not tracked afterwards.
 */
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

public sealed class LocalDeviceStateStore : ILocalDeviceStateStore
{
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public LocalDeviceStateStore(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<LocalDeviceState> GetAsync(CancellationToken cancellationToken = default)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var state = await context.LocalDeviceStates.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == 1, cancellationToken);
        if (state is not null)
        {
            return state;
        }

        // On an empty table a default row is saved, so a later read returns the same row instead
        // of creating another.
        state = new LocalDeviceState { Id = 1 };
        context.LocalDeviceStates.Add(state);
        await context.SaveChangesAsync(cancellationToken);
        return state;
    }

    public async Task SaveAsync(LocalDeviceState state, CancellationToken cancellationToken = default)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await context.LocalDeviceStates.FirstOrDefaultAsync(item => item.Id == 1, cancellationToken);
        if (existing is null)
        {
            // Forces Id 1 so that a state built elsewhere with another Id still becomes the single
            // row.
            state.Id = 1;
            context.LocalDeviceStates.Add(state);
        }
        else
        {
            // Only these four fields are copied onto the stored row; any other property on the
            // passed state is not written on update.
            existing.MachineIdentity = state.MachineIdentity;
            existing.IsRegistered = state.IsRegistered;
            existing.PlatformDeviceId = state.PlatformDeviceId;
            existing.LastHeartbeatUtc = state.LastHeartbeatUtc;
        }

        await context.SaveChangesAsync(cancellationToken);
    }
}
