using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Requests.License;
using SELSAREN.Shared.Contracts.Responses.License;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Licensing;

/// <summary>
/// The platform is the only judge of a licence key: this device keeps the key only after the
/// platform accepted it, and with no stored key there is nothing it can call valid.
/// </summary>
public sealed class LicensingService : ILicensingService, ILicenseService
{
    private readonly PlatformApiClient _apiClient;
    private readonly ISecureTokenStore _secureTokenStore;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;
    private readonly ISessionService _sessionService;

    public LicensingService(
        PlatformApiClient apiClient,
        ISecureTokenStore secureTokenStore,
        IDeviceIdentityProvider deviceIdentityProvider,
        ISessionService sessionService)
    {
        _apiClient = apiClient;
        _secureTokenStore = secureTokenStore;
        _deviceIdentityProvider = deviceIdentityProvider;
        _sessionService = sessionService;
    }

    /// <summary>
    /// A refused key is not stored, so a wrong entry never replaces a key that worked before.
    /// </summary>
    public async Task<Result<LicenseDto>> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var request = new ActivateLicenseRequest
        {
            LicenseKey = licenseKey,
            DeviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken),
            OrganizationId = _sessionService.Current?.OrganizationId
        };
        var result = await _apiClient.PostAsync<ActivateLicenseRequest, LicenseDto>("/api/v1/licenses/activate", request, cancellationToken);
        if (result.IsSuccess)
        {
            _secureTokenStore.SaveLicenseKey(licenseKey);
        }

        return result;
    }

    /// <summary>
    /// license_not_found when no key is stored, which the start and the activation view read as
    /// "no licence yet".
    /// </summary>
    public Task<Result<LicenseValidationResponse>> ValidateAsync(CancellationToken cancellationToken = default)
    {
        var licenseKey = GetStoredLicenseKey();
        return licenseKey is null
            ? Task.FromResult(Result.Failure<LicenseValidationResponse>(new Error(ErrorCodes.LicenseNotFound, "No licence key is stored on this device.", ErrorType.NotFound)))
            : ValidateKeyAsync(licenseKey, cancellationToken);
    }

    public Task<Result<LicenseDto>> GetCurrentAsync(CancellationToken cancellationToken = default)
        => _apiClient.GetAsync<LicenseDto>("/api/v1/licenses/current", cancellationToken);

    public string? GetStoredLicenseKey()
    {
        var licenseKey = _secureTokenStore.GetLicenseKey();
        return string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey;
    }

    public void ClearStoredLicense() => _secureTokenStore.ClearLicenseKey();

    async Task<bool> ILicenseService.ValidateAsync(string licenseKey, CancellationToken cancellationToken)
        => (await ValidateKeyAsync(licenseKey, cancellationToken)) is { IsSuccess: true, Value.IsValid: true };

    async Task<bool> ILicenseService.ActivateAsync(string licenseKey, CancellationToken cancellationToken)
        => (await ActivateAsync(licenseKey, cancellationToken)).IsSuccess;

    /// <summary>
    /// The platform has no renew call: renewing is activating the key again, which the platform
    /// answers with the licence as it now stands (a renewed expiry included).
    /// </summary>
    async Task<bool> ILicenseService.RenewAsync(string licenseKey, CancellationToken cancellationToken)
        => (await ActivateAsync(licenseKey, cancellationToken)).IsSuccess;

    private async Task<Result<LicenseValidationResponse>> ValidateKeyAsync(string licenseKey, CancellationToken cancellationToken)
    {
        var request = new ValidateLicenseRequest
        {
            LicenseKey = licenseKey,
            DeviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken)
        };
        return await _apiClient.PostAsync<ValidateLicenseRequest, LicenseValidationResponse>("/api/v1/licenses/validate", request, cancellationToken);
    }
}
