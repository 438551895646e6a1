using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Authentication;

/// <summary>
/// Request for user login authentication.
/// </summary>
public record LoginRequest
{
    /// <summary>
    /// Gets or sets the username for authentication.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string UserName { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the password for authentication.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string Password { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the tenant identifier for multi-tenant scenarios.
    /// </summary>
    public string? TenantId { get; init; }
}
