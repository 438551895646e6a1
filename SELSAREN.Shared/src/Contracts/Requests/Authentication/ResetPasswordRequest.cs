namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Sets a new password with the token that the forgot-password mail carried.
/// </summary>
public record ResetPasswordRequest
{
    public string Token { get; init; } = string.Empty;
    public string NewPassword { get; init; } = string.Empty;
    public string ConfirmPassword { get; init; } = string.Empty;
}
