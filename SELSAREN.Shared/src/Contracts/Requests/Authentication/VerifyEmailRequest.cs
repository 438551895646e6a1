namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Confirms an e-mail address with the code sent to it.
/// </summary>
public record VerifyEmailRequest
{
    public string Token { get; init; } = string.Empty;
}
