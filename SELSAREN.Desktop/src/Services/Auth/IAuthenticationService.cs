using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Responses.Authentication;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Auth;

public interface IAuthenticationService
{
    /// <summary>
    /// Returns a failed Result rather than throwing when the credentials are rejected.
    /// </summary>
    Task<Result<LoginResponse>> LoginAsync(string userName, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the access token using a previously issued refresh token.
    /// Returns <see cref="SELSAREN.Shared.Contracts.Responses.Authentication.RefreshTokenResponse"/> on success.
    /// </summary>
    Task<Result<RefreshTokenResponse>> RefreshAsync(
        string refreshToken,
        string deviceId,
        string tenantId,
        CancellationToken cancellationToken = default);

    /// <summary>Gets the current user using the stored session token.</summary>
    Task<Result<UserDto>> GetCurrentUserAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Email flows: each returns a Result carrying the outcome from the server.
    /// </summary>
    Task<Result> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default);
    /// <summary>
    /// The confirmation is passed along with the new password so the two can be checked against
    /// each other.
    /// </summary>
    Task<Result> ResetPasswordAsync(string token, string newPassword, string confirmPassword, CancellationToken cancellationToken = default);
    Task<Result> VerifyEmailAsync(string token, CancellationToken cancellationToken = default);
    Task<Result> ResendVerificationEmailAsync(string email, CancellationToken cancellationToken = default);
}
