/*
 * Activates a license key and validates and fetches the current license through async calls. It
 * also keeps a stored license key that can be read synchronously or cleared.
 */
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Responses.License;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Licensing;

public interface ILicensingService
{
    Task<Result<LicenseDto>> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<Result<LicenseValidationResponse>> ValidateAsync(CancellationToken cancellationToken = default);
    Task<Result<LicenseDto>> GetCurrentAsync(CancellationToken cancellationToken = default);

    string? GetStoredLicenseKey();
    void ClearStoredLicense();
}
