namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Asks for a new verification code for an address that is not yet confirmed.
/// </summary>
public record ResendVerificationEmailRequest
{
    public string Email { get; init; } = string.Empty;
}
