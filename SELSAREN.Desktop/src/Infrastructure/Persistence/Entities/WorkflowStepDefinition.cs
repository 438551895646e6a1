/*
 * Entity for one step of a WorkflowDefinition: its sequence, day offset, channel in ActionType,
 * optional Template, active flag and StopIfCompleted, plus source-sync fields and the step
 * instances created from it.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WorkflowStepDefinition
{
    public Guid Id { get; set; }

    public Guid WorkflowDefinitionId { get; set; }

    public Guid? SourcePlatformId { get; set; }

    public int? SourceVersion { get; set; }

    public bool IsLocallyModified { get; set; }

    public DateTimeOffset? LastSyncedUtc { get; set; }

    /// <summary>
    /// Sequence and OffsetDays are plain ints, and this class sets no range for them, so either may
    /// be zero or negative.
    /// </summary>
    public int Sequence { get; set; }

    public int OffsetDays { get; set; }

    public CommunicationProvider ActionType { get; set; }

    public Guid? TemplateId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// New steps start active with StopIfCompleted set to true.
    /// </summary>
    public bool StopIfCompleted { get; set; } = true;

    public WorkflowDefinition? WorkflowDefinition { get; set; }

    public Template? Template { get; set; }

    public ICollection<WorkflowStepInstance> StepInstances { get; set; } = new List<WorkflowStepInstance>();
}
