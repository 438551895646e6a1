/*
 * Immutable result of a token refresh, carrying an access and refresh token pair and an expiry
 * instant.
 */
using System;
using SELSAREN.Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace SELSAREN.Shared.Contracts.Responses.Authentication;

public record RefreshTokenResponse
{
    public string AccessToken { get; init; } = string.Empty;

    public string RefreshToken { get; init; } = string.Empty;

    public DateTimeOffset ExpiresAtUtc { get; init; }
}
