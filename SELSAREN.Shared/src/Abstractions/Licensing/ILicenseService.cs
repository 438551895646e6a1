/*
 * Contract for validating, activating and renewing a license key string, each reporting success as
 * an asynchronous boolean.
 */
namespace SELSAREN.Shared.Abstractions.Licensing;

public interface ILicenseService
{
    Task<bool> ValidateAsync(
        string licenseKey,
        CancellationToken cancellationToken = default);

    Task<bool> ActivateAsync(
        string licenseKey,
        CancellationToken cancellationToken = default);

    Task<bool> RenewAsync(
        string licenseKey,
        CancellationToken cancellationToken = default);
}
