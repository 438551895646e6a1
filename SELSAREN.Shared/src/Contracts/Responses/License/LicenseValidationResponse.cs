/*
 * Immutable outcome of a license check: a validity flag plus an optional license id, message and
 * expiry.
 */
using System;
using SELSAREN.Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace SELSAREN.Shared.Contracts.Responses.License;

public record LicenseValidationResponse
{
    public bool IsValid { get; init; }

    public string? LicenseId { get; init; }

    public string? Message { get; init; }

    public DateTimeOffset? ExpiresAtUtc { get; init; }
}
