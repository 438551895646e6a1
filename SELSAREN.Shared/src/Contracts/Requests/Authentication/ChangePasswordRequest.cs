using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Request for changing a user's password.
/// </summary>
public record ChangePasswordRequest
{
    /// <summary>
    /// Gets or sets the current password.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string CurrentPassword { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the new password.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string NewPassword { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the confirmation of the new password.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string ConfirmPassword { get; init; } = string.Empty;
}
