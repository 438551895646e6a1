/*
 * Immutable signup result bundling the organization, user and license records, each defaulting to
 * a new instance rather than null.
 */
using SELSAREN.Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace SELSAREN.Shared.Contracts.Responses.Authentication;

public record SignupResponse
{
    public OrganizationDto Organization { get; init; } = new();

    public UserDto User { get; init; } = new();

    public LicenseDto License { get; init; } = new();
}
