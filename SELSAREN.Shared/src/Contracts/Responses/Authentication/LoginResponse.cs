/*
 * Immutable login result with access and refresh tokens, an expiry instant, and optional user and
 * organization ids.
 */
using System;
using SELSAREN.Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace SELSAREN.Shared.Contracts.Responses.Authentication;

public record LoginResponse
{
    public string AccessToken { get; init; } = string.Empty;

    public string RefreshToken { get; init; } = string.Empty;

    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// Nullable, unlike the tokens, which default to empty strings.
    /// </summary>
    public string? UserId { get; init; }

    public string? OrganizationId { get; init; }
}
