/*
 * Three plain data carriers describe workflow definitions: a summary row with a stored step count,
 * a full record holding its steps, and a per-step record. Definition records are fixed once built,
 * while most step members can be reassigned after creation.
 */
namespace SELSAREN.Desktop.Services.Workflows;

public sealed class WorkflowDefinitionListItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string ModuleType { get; init; } = string.Empty;
    /// <summary>
    /// Unlike Name and ModuleType, this has no empty-string default, so it stays null unless set.
    /// </summary>
    public string FilingTypeCode { get; init; }
    public int Version { get; init; }
    public bool IsDefault { get; init; }
    public bool IsActive { get; init; }
    public bool IsLocallyModified { get; init; }
    public DateTimeOffset? LastSyncedUtc { get; init; }
    public int StepCount { get; init; }
}

public sealed class WorkflowDefinitionDetail
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string ModuleType { get; init; } = string.Empty;
    public string FilingTypeCode { get; init; }
    public string Description { get; init; }
    public int Version { get; init; }
    public bool IsDefault { get; init; }
    public bool IsActive { get; init; }
    public bool IsLocallyModified { get; init; }
    public TimeOnly? PreferredSendTime { get; init; }
    public DateTimeOffset? LastSyncedUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a detail built without steps still yields a non-null
    /// collection.
    /// </summary>
    public IReadOnlyList<WorkflowStepOverrideItem> Steps { get; init; } = [];
}

public sealed class WorkflowStepOverrideItem
{
    /// <summary>
    /// Id, Sequence and TemplateTitle are fixed at creation; the other step members stay writable.
    /// </summary>
    public Guid Id { get; init; }
    public int Sequence { get; init; }
    public string Name { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public int OffsetDays { get; set; }
    public bool IsActive { get; set; }
    public Guid? TemplateId { get; set; }
    public string TemplateTitle { get; init; }
    public string TemplateContent { get; set; }
    public bool IsLocallyModified { get; set; }
    public bool IsTemplateLocallyModified { get; set; }
}
