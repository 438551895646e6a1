using SELSAREN.Shared.Contracts.Responses.Authentication;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Auth;

public interface ISessionService
{
    /// <summary>
    /// Null until a login or restore succeeds, and again after sign-out.
    /// </summary>
    UserSession? Current { get; }

    /// <summary>Persists tokens from a successful login.</summary>
    Task ApplyAuthenticationAsync(LoginResponse response, string? email = null, CancellationToken cancellationToken = default);

    /// <summary>Persists the refreshed access token and refresh token returned from the server.</summary>
    void ApplyRefresh(RefreshTokenResponse response);

    /// <summary>Restores a previously stored session.</summary>
    Task<Result> RestoreAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs out and clears stored tokens.</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);

    /// <summary>Loads the current user from the server.</summary>
    Task<Result<SELSAREN.Shared.Contracts.DTOs.UserDto>> LoadCurrentUserAsync(CancellationToken cancellationToken = default);
}
