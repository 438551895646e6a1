namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// The practice an account belongs to; ModuleType picks the desktop's vocabulary and catalogue.
/// </summary>
public record OrganizationDto
{
    public string? Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ModuleType { get; init; }
}
