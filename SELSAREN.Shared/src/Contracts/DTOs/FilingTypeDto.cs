namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// A filing type of a module, with the payment defaults a new work item of that type starts from.
/// </summary>
public record FilingTypeDto
{
    public string Id { get; init; } = string.Empty;
    public string ModuleType { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public int SortOrder { get; init; }
    public bool IsActive { get; init; }
    public string? DefaultPaymentFrequency { get; init; }
    public int? DefaultMonth { get; init; }
    public int? DefaultDayOfMonth { get; init; }
    public int Version { get; init; }
}
