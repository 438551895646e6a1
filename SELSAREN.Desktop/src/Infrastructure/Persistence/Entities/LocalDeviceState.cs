/*
 * Entity for this machine's device registration state: its identity, registration flag, platform
 * device Id and last heartbeat time.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class LocalDeviceState
{
    /// <summary>
    /// Defaults to 1, so every new instance targets the same key unless Id is changed.
    /// </summary>
    public int Id { get; set; } = 1;

    public string? MachineIdentity { get; set; }

    public bool IsRegistered { get; set; }

    public string? PlatformDeviceId { get; set; }

    public DateTimeOffset? LastHeartbeatUtc { get; set; }
}
