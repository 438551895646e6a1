/*
 * Keeps the in-memory UserSession in step with stored tokens and remembered settings. After a
 * login, ApplyAuthenticationAsync stores the tokens, fills the session and remembers the tenant
 * and email. At startup, RestoreAsync exchanges the stored refresh token for new tokens, reloads
 * the cached settings and then tries to load the user profile. A failed restore and SignOutAsync
 * both clear the tokens and every session field. The "LastTenantId" setting written here is the
 * tenant BearerTokenHandler sends when it refreshes.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Contracts.Responses.Authentication;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Auth;

public sealed class SessionService : ISessionService
{
    private readonly IAuthenticationService _authenticationService;
    private readonly ISecureTokenStore _secureTokenStore;
    private readonly IAppSettingsStore _appSettingsStore;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;

    public SessionService(
        IAuthenticationService authenticationService,
        ISecureTokenStore secureTokenStore,
        IAppSettingsStore appSettingsStore,
        IDeviceIdentityProvider deviceIdentityProvider)
    {
        _authenticationService = authenticationService;
        _secureTokenStore = secureTokenStore;
        _appSettingsStore = appSettingsStore;
        _deviceIdentityProvider = deviceIdentityProvider;
        // One UserSession is created per service and only mutated afterwards, so holders of
        // Current see every change.
        Current = new UserSession();
    }

    public UserSession Current { get; }

    public async Task ApplyAuthenticationAsync(LoginResponse response, string? email = null, CancellationToken cancellationToken = default)
    {
        // DisplayName, ModuleType and OrganizationName are left untouched by a login.
        _secureTokenStore.SaveTokens(response.AccessToken, response.RefreshToken);

        Current.UserId = response.UserId;
        Current.OrganizationId = response.OrganizationId;
        Current.ExpiresAtUtc = response.ExpiresAtUtc;
        Current.Email = email;

        // Blank values are not written, so an earlier stored tenant or email survives.
        if (!string.IsNullOrWhiteSpace(response.OrganizationId))
            await _appSettingsStore.SetAsync("LastTenantId", response.OrganizationId, cancellationToken);

        if (!string.IsNullOrWhiteSpace(email))
            await _appSettingsStore.SetAsync("LastEmail", email, cancellationToken);
    }

    public void ApplyRefresh(RefreshTokenResponse response)
    {
        _secureTokenStore.SaveTokens(response.AccessToken, response.RefreshToken);
        // Only tokens and expiry change. The user and organization fields stay as they were.
        Current.ExpiresAtUtc = response.ExpiresAtUtc;
    }

    public async Task<Result> RestoreAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = _secureTokenStore.GetRefreshToken();
        if (string.IsNullOrWhiteSpace(refreshToken))
            return Result.Failure(new Error("authentication_required", "No stored session.", ErrorType.Authentication));

        var deviceId = await _deviceIdentityProvider.GenerateMachineIdentityAsync(cancellationToken);
        var tenantId = await _appSettingsStore.GetAsync("LastTenantId", cancellationToken);

        var refreshResult = await _authenticationService.RefreshAsync(refreshToken, deviceId, tenantId, cancellationToken);
        // On a failed refresh the stored tokens are cleared, so the same refresh token is not
        // tried at the next start. The refresh error is passed back unchanged.
        if (refreshResult.IsFailure)
        {
            _secureTokenStore.ClearTokens();
            Current.UserId = null;
            Current.OrganizationId = null;
            Current.ExpiresAtUtc = null;
            Current.Email = null;
            Current.DisplayName = null;
            Current.ModuleType = null;
            Current.OrganizationName = null;
            return Result.Failure(refreshResult.Error);
        }

        ApplyRefresh(refreshResult.Value);

        // An organization already held in memory wins over the stored tenant.
        Current.OrganizationId ??= tenantId;
        // Email is overwritten with the stored value, even when that value is null.
        Current.Email = await _appSettingsStore.GetAsync("LastEmail", cancellationToken);
        Current.ModuleType = await _appSettingsStore.GetAsync("LastModuleType", cancellationToken);
        Current.OrganizationName = await _appSettingsStore.GetAsync("LastOrganizationName", cancellationToken);

        // A failed profile load does not fail the restore. UserId keeps its prior value, which is
        // null in a fresh session, so IsAuthenticated stays false.
        var userResult = await LoadCurrentUserAsync(cancellationToken);
        if (userResult.IsSuccess)
        {
            Current.UserId = userResult.Value.Id;
            Current.OrganizationId = userResult.Value.OrganizationId;
            Current.Email = userResult.Value.Email;
            // Example: FirstName "Ana" and an empty LastName give "Ana ". Trim turns that into
            // "Ana", and both names empty give "".
            Current.DisplayName = $"{userResult.Value.FirstName} {userResult.Value.LastName}".Trim();
        }

        return Result.Success();
    }

    /// <summary>
    /// The work is synchronous and returns an already-completed task. Nothing is sent to the
    /// server.
    /// </summary>
    public Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        _secureTokenStore.ClearTokens();
        Current.UserId = null;
        Current.OrganizationId = null;
        Current.ExpiresAtUtc = null;
        Current.Email = null;
        Current.DisplayName = null;
        Current.ModuleType = null;
        Current.OrganizationName = null;
        return Task.CompletedTask;
    }

    public Task<Result<SELSAREN.Shared.Contracts.DTOs.UserDto>> LoadCurrentUserAsync(CancellationToken cancellationToken = default)
        => _authenticationService.GetCurrentUserAsync(cancellationToken);
}
