/*
 * Wraps the platform API's authentication endpoints for the desktop client. Login, refresh, and
 * the password-reset and email-verification calls each build a fresh client from the
 * "PlatformApi.Anonymous" named HttpClient. Only the current-user lookup goes through the injected
 * PlatformApiClient. Login alone adds a device identifier header, generated by the device identity
 * provider on each call, while refresh takes its device id from the caller and sends it in the
 * body. Each method passes back the Result produced by the API client unchanged.
 */
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Requests.Authentication;
using SELSAREN.Shared.Contracts.Responses.Authentication;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Auth;

public sealed class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Used only by GetCurrentUserAsync; every other call in this class goes through
    /// CreateAnonymousClient instead.
    /// </summary>
    private readonly PlatformApiClient _apiClient;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;

    public AuthenticationService(
        PlatformApiClient apiClient,
        IHttpClientFactory httpClientFactory,
        IDeviceIdentityProvider deviceIdentityProvider)
    {
        _apiClient = apiClient;
        _httpClientFactory = httpClientFactory;
        _deviceIdentityProvider = deviceIdentityProvider;
    }

    /// <summary>
    /// Builds a new PlatformApiClient on each call from the named client "PlatformApi.Anonymous",
    /// so these requests do not go through the HttpClient held by _apiClient.
    /// </summary>
    private PlatformApiClient CreateAnonymousClient() =>
        new(_httpClientFactory.CreateClient("PlatformApi.Anonymous"));

    public async Task<Result<LoginResponse>> LoginAsync(
        string userName,
        string password,
        CancellationToken cancellationToken = default)
    {
        // The device id is produced anew on every login and awaited before the request is built,
        // so the header value is ready when it is added.
        var deviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken);
        // A hand-built request is used here so that a header can be attached, which the PostAsync
        // helper used by the other calls does not take; the body is serialized with
        // PlatformApiJson.Options.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/auth/login")
        {
            Content = System.Net.Http.Json.JsonContent.Create(
                new LoginRequest { UserName = userName, Password = password },
                options: PlatformApiJson.Options),
        };
        request.Headers.Add("X-Device-Id", deviceId);
        // The request is disposed by the using declaration only after this await completes, so it
        // stays alive for the whole send.
        return await CreateAnonymousClient().SendAsync<LoginResponse>(request, cancellationToken);
    }

    /// <summary>
    /// Unlike login, the device id and tenant id travel in the JSON body rather than a header, and
    /// both come from the caller.
    /// </summary>
    public Task<Result<RefreshTokenResponse>> RefreshAsync(
        string refreshToken,
        string deviceId,
        string tenantId,
        CancellationToken cancellationToken = default) =>
        CreateAnonymousClient().PostAsync<RefreshTokenRequest, RefreshTokenResponse>(
            "/api/v1/auth/refresh",
            new RefreshTokenRequest
            {
                RefreshToken = refreshToken,
                DeviceId = deviceId,
                TenantId = tenantId,
            },
            cancellationToken);

    public Task<Result<UserDto>> GetCurrentUserAsync(CancellationToken cancellationToken = default) =>
        _apiClient.GetAsync<UserDto>("/api/v1/auth/me", cancellationToken);

    public Task<Result> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default) =>
        CreateAnonymousClient().PostEmptyAsync(
            "/api/v1/auth/forgot-password",
            new ForgotPasswordRequest { Email = email },
            cancellationToken);

    public Task<Result> ResetPasswordAsync(
        string token,
        string newPassword,
        string confirmPassword,
        CancellationToken cancellationToken = default) =>
        CreateAnonymousClient().PostEmptyAsync(
            "/api/v1/auth/reset-password",
            new ResetPasswordRequest
            {
                Token = token,
                NewPassword = newPassword,
                ConfirmPassword = confirmPassword,
            },
            cancellationToken);

    public Task<Result> VerifyEmailAsync(string token, CancellationToken cancellationToken = default) =>
        CreateAnonymousClient().PostEmptyAsync(
            "/api/v1/auth/verify-email",
            new VerifyEmailRequest { Token = token },
            cancellationToken);

    public Task<Result> ResendVerificationEmailAsync(string email, CancellationToken cancellationToken = default) =>
        CreateAnonymousClient().PostEmptyAsync(
            "/api/v1/auth/resend-verification-email",
            new ResendVerificationEmailRequest { Email = email },
            cancellationToken);
}
