using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Abstractions.Licensing;

namespace SELSAREN.Desktop.Infrastructure;

/// <summary>
/// The machine identity lives in one user-scoped file (<c>FlowDesk\machine.identity</c>),
/// not in the machine-specific SQLite DB, so a fresh install reads back the same identity
/// instead of minting a new GUID.
/// Resolution order (each step idempotent): (1) existing identity file → (2) DB LocalDeviceState
/// value → (3) Development only: the <c>FlowDesk-dev</c> DB, read straight off disk →
/// (4) mint a fresh GUID only when no prior identity exists at all. The SQLite column stays as a synced shadow.
/// </summary>
public sealed class DeviceIdentityProvider : IDeviceIdentityProvider
{
    private readonly ILocalDeviceStateStore _deviceStateStore;
    private readonly IMachineIdentityStore _machineIdentityStore;
    private readonly DesktopRuntimeProfile _profile;

    public DeviceIdentityProvider(
        ILocalDeviceStateStore deviceStateStore,
        IMachineIdentityStore machineIdentityStore,
        DesktopRuntimeProfile profile)
    {
        _deviceStateStore = deviceStateStore;
        _machineIdentityStore = machineIdentityStore;
        _profile = profile;
    }

    /// <summary>
    /// Always writes the resolved or minted identity back to the SQLite shadow, so both stores hold
    /// the same value.
    /// </summary>
    public async Task<string> GenerateMachineIdentityAsync(CancellationToken cancellationToken = default)
    {
        var identity = await ResolveMachineIdentityAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(identity))
        {
            identity = Guid.NewGuid().ToString("N");
            _machineIdentityStore.Write(identity);
        }

        await SyncLocalStateAsync(identity, cancellationToken);
        return identity;
    }

    /// <summary>
    /// Unlike Generate, this never writes or mints, so it can return null.
    /// </summary>
    public async Task<string?> ReadMachineIdentityAsync(CancellationToken cancellationToken = default)
    {
        var fromFile = _machineIdentityStore.TryRead();
        if (!string.IsNullOrWhiteSpace(fromFile))
        {
            return fromFile.Trim();
        }

        var state = await _deviceStateStore.GetAsync(cancellationToken);
        return string.IsNullOrWhiteSpace(state.MachineIdentity) ? null : state.MachineIdentity.Trim();
    }

    private async Task<string?> ResolveMachineIdentityAsync(CancellationToken cancellationToken)
    {
        // (1) existing identity file
        var fromFile = _machineIdentityStore.TryRead();
        if (!string.IsNullOrWhiteSpace(fromFile))
        {
            return fromFile.Trim();
        }

        // (2) SQLite DB identity
        var state = await _deviceStateStore.GetAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(state.MachineIdentity))
        {
            // Copies the database identity into the file, so later runs stop at step (1).
            var migrated = state.MachineIdentity.Trim();
            _machineIdentityStore.Write(migrated);
            return migrated;
        }

        // (3) Development kind only: read the FlowDesk-dev DB straight off disk
        if (_profile.Kind == DesktopProfileKind.Development)
        {
            // Passes the parent of the profile's data folder as the base folder, which falls back
            // to LocalAppData when it has no parent.
            var devParent = Path.GetDirectoryName(_profile.DataFolder);
            var devIdentity = string.IsNullOrWhiteSpace(devParent)
                ? MachineIdentityMigration.TryReadFromDevDatabase()
                : MachineIdentityMigration.TryReadFromDevDatabase(devParent);
            if (!string.IsNullOrWhiteSpace(devIdentity))
            {
                _machineIdentityStore.Write(devIdentity);
                return devIdentity;
            }
        }

        return null; // (4) caller mints a fresh GUID only when truly nothing exists
    }

    private async Task SyncLocalStateAsync(string identity, CancellationToken cancellationToken)
    {
        var state = await _deviceStateStore.GetAsync(cancellationToken);
        // The ordinal comparison avoids a save when the value is unchanged.
        if (!string.Equals(state.MachineIdentity, identity, StringComparison.Ordinal))
        {
            state.MachineIdentity = identity;
            await _deviceStateStore.SaveAsync(state, cancellationToken);
        }
    }
}
