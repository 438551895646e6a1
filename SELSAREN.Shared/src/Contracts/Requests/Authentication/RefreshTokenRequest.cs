namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Exchanges a stored refresh token for new tokens; the device and tenant tie it to this machine.
/// </summary>
public record RefreshTokenRequest
{
    public string RefreshToken { get; init; } = string.Empty;
    public string? DeviceId { get; init; }
    public string? TenantId { get; init; }
}
