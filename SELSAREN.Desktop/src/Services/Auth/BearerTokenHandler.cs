/*
 * Sits in the HTTP message pipeline and adds the stored access token to each request as a bearer
 * header. When a request to a non-login endpoint comes back 401, it tries one token refresh
 * through a separate named client and saves the new tokens. It then resends a copy of the request
 * once. A static semaphore makes refresh attempts run one at a time across every handler instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Contracts.Requests.Authentication;
using SELSAREN.Shared.Contracts.Responses.Authentication;

namespace SELSAREN.Desktop.Services.Auth;

public sealed class BearerTokenHandler : DelegatingHandler
{
    /// <summary>
    /// Because the gate is static, it is shared by all handler instances. Refreshes therefore run
    /// one after another rather than in parallel. A caller that waited still performs its own
    /// refresh with whatever refresh token is stored by then.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    private readonly ISecureTokenStore _secureTokenStore;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;
    private readonly IAppSettingsStore _appSettingsStore;
    private readonly IHttpClientFactory _httpClientFactory;

    public BearerTokenHandler(
        ISecureTokenStore secureTokenStore,
        IDeviceIdentityProvider deviceIdentityProvider,
        IAppSettingsStore appSettingsStore,
        IHttpClientFactory httpClientFactory)
    {
        _secureTokenStore = secureTokenStore;
        _deviceIdentityProvider = deviceIdentityProvider;
        _appSettingsStore = appSettingsStore;
        _httpClientFactory = httpClientFactory;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        AttachAccessToken(request);

        var response = await base.SendAsync(request, cancellationToken);
        // A 401 from login, refresh or the other anonymous auth calls is returned as-is. A
        // rejected login never triggers a refresh, and a rejected refresh cannot recurse.
        if (response.StatusCode != HttpStatusCode.Unauthorized || IsAnonymousAuthPath(request.RequestUri))
            return response;

        // If no refresh token is stored or the refresh fails, the caller receives the original 401
        // response undisposed.
        if (!await TryRefreshAsync(cancellationToken))
            return response;

        // The first response is discarded here, so it is disposed before the retry.
        response.Dispose();

        // A new message is needed because a sent HttpRequestMessage cannot be sent again. Whatever
        // the retry returns, including another 401, goes straight back to the caller with no
        // second refresh.
        using var retry = await CloneRequestAsync(request, cancellationToken);
        AttachAccessToken(retry);
        return await base.SendAsync(retry, cancellationToken);
    }

    private static bool IsAnonymousAuthPath(Uri? requestUri)
    {
        var path = requestUri?.AbsolutePath ?? string.Empty;

        // This is a substring match on the path, so "/api/v1/auth/login" and any longer path
        // containing these segments count as anonymous.
        return path.Contains("/auth/login", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/auth/refresh", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/auth/forgot-password", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/auth/reset-password", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/auth/verify-email", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/auth/resend-verification-email", StringComparison.OrdinalIgnoreCase);
    }

    private void AttachAccessToken(HttpRequestMessage request)
    {
        var accessToken = _secureTokenStore.GetAccessToken();
        // With no stored token the request goes out unchanged. On a retry, this replaces the
        // Authorization header copied from the original request.
        if (string.IsNullOrWhiteSpace(accessToken))
            return;

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
    {
        await RefreshGate.WaitAsync(cancellationToken);

        try
        {
            var refreshToken = _secureTokenStore.GetRefreshToken();
            if (string.IsNullOrWhiteSpace(refreshToken))
                return false;

            var deviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken);
            var tenantId = await _appSettingsStore.GetAsync("LastTenantId", cancellationToken);
            // The refresh call goes through the "PlatformApi.Anonymous" named client, not back
            // through this handler's own pipeline.
            var anonymousClient = _httpClientFactory.CreateClient("PlatformApi.Anonymous");

            using var response = await anonymousClient.PostAsJsonAsync(
                "/api/v1/auth/refresh",
                new RefreshTokenRequest
                {
                    RefreshToken = refreshToken,
                    DeviceId = deviceId,
                    TenantId = tenantId
                },
                PlatformApiJson.Options,
                cancellationToken);

            ApiEnvelope<RefreshTokenResponse>? responsePayload;

            try
            {
                // The body is parsed whatever the status code. A JsonException counts as a failed
                // refresh, while transport exceptions propagate to the caller.
                responsePayload = await response.Content.ReadFromJsonAsync<ApiEnvelope<RefreshTokenResponse>>(
                    PlatformApiJson.Options,
                    cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }

            var result = ApiEnvelopeMapper.ToResult(responsePayload);

            if (result.IsFailure)
                return false;

            // Only the token store is updated. SessionService.Current keeps its old ExpiresAtUtc.
            _secureTokenStore.SaveTokens(result.Value.AccessToken, result.Value.RefreshToken);
            return true;
        }
        finally
        {
            // The gate is released in finally, so an early return or exception never leaves it
            // held. WaitAsync sits outside the try, so cancellation while waiting releases nothing
            // it did not take.
            RefreshGate.Release();
        }
    }

    /// <summary>
    /// Content is buffered into a byte array, and both content and request headers are copied
    /// without validation.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri);

        if (request.Content != null)
        {
            var bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            clone.Content = new ByteArrayContent(bytes);

            foreach (var header in request.Content.Headers)
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        return clone;
    }
}
