/*
 * Holds the signed-in user's identity, organization, token expiry and display details, exposed
 * through SessionService.Current.
 */
namespace SELSAREN.Desktop.Services.Auth;

public sealed class UserSession
{
    public string? UserId { get; set; }
    public string? OrganizationId { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? ModuleType { get; set; }
    public string? OrganizationName { get; set; }

    /// <summary>
    /// Only UserId decides this. Stored tokens without a loaded user still count as not
    /// authenticated.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(UserId);
}
