/*
 * Entity for a workflow in a module, optionally tied to a filing type. It holds a name, version,
 * active, default and deleted flags, a preferred send time, its step definitions, the work items
 * that use it, and source-sync fields.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WorkflowDefinition
{
    public Guid Id { get; set; }

    public Guid? SourcePlatformId { get; set; }

    public int? SourceVersion { get; set; }

    public bool IsLocallyModified { get; set; }

    public DateTimeOffset? LastSyncedUtc { get; set; }

    public string ModuleType { get; set; } = string.Empty;

    public string? FilingTypeCode { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// New definitions start at version 1, active and not marked as default.
    /// </summary>
    public int Version { get; set; } = 1;

    public bool IsActive { get; set; } = true;

    public bool IsDefault { get; set; }

    public TimeOnly? PreferredSendTime { get; set; }

    public bool IsDeleted { get; set; }

    public ICollection<WorkflowStepDefinition> Steps { get; set; } = new List<WorkflowStepDefinition>();

    public ICollection<WorkItem> WorkItems { get; set; } = new List<WorkItem>();
}
