/*
 * Two asynchronous operations that each return a machine identity string: one generates it, the
 * other reads it.
 */
namespace SELSAREN.Shared.Abstractions.Licensing;

public interface IDeviceIdentityProvider
{
    Task<string> GenerateMachineIdentityAsync(
        CancellationToken cancellationToken = default);

    Task<string> ReadMachineIdentityAsync(
        CancellationToken cancellationToken = default);
}
