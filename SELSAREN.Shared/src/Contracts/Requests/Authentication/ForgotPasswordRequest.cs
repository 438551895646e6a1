using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Request for initiating a password reset.
/// </summary>
public record ForgotPasswordRequest
{
    /// <summary>
    /// Gets or sets the email address for password reset.
    /// </summary>
    [Required]
    [EmailAddress]
    [MaxLength(320)]
    public string Email { get; init; } = string.Empty;
}
