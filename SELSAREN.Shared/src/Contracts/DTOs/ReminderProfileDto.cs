using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// A reminder profile: the platform's name for a workflow and its timed steps. Ids are Guids in
/// text; Version moves on with every change.
/// </summary>
public record ReminderProfileDto
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsDefault { get; init; }
    public bool IsActive { get; init; }
    public string? FilingTypeCode { get; init; }
    public string ModuleType { get; init; } = string.Empty;
    public int Version { get; init; }
    public IReadOnlyList<ReminderStepDto> Steps { get; init; } = [];
}

public record ReminderStepDto
{
    public string Id { get; init; } = string.Empty;
    public int Sequence { get; init; }
    public int OffsetDays { get; init; }
    public CommunicationProvider ActionType { get; init; }
    public string? TemplateId { get; init; }
    public bool StopIfCompleted { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
}
