using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// A licence as the platform reports it; Home shows plan, expiry and seat use from it.
/// </summary>
public record LicenseDto
{
    public string? PlanCode { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public int SeatsInUse { get; init; }
    public int MaxSeats { get; init; }
    public LicenseStatus Status { get; init; }
}
