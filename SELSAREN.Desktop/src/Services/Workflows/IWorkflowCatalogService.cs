using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Workflows;

/// <summary>
/// Local catalog of workflow definitions and their steps; edits stay on this machine until
/// uploaded.
/// </summary>
public interface IWorkflowCatalogService
{
    /// <summary>
    /// A null moduleType lists definitions for every module.
    /// </summary>
    Task<IReadOnlyList<WorkflowDefinitionListItem>> ListAsync(string? moduleType = null, CancellationToken cancellationToken = default);

    Task<WorkflowDefinitionDetail?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overrides a single step's name, offset and active flag; a null templateContent passes no new
    /// body.
    /// </summary>
    Task<Result> UpdateStepOverrideAsync(
        Guid stepId,
        string name,
        int offsetDays,
        bool isActive,
        string? templateContent = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends a step to a definition and returns the new step's id; actionType picks the WhatsApp
    /// or SMS channel.
    /// </summary>
    Task<Result<Guid>> AddStepAsync(
        Guid workflowDefinitionId,
        string name,
        int offsetDays,
        bool isActive,
        CommunicationProvider actionType,
        string templateContent,
        CancellationToken cancellationToken = default);

    /// <summary>Pushes this workflow to the platform (create or update) and records any failure.</summary>
    Task<Result> UploadToPlatformAsync(Guid workflowDefinitionId, CancellationToken cancellationToken = default);

    /// <summary>Activates or deactivates a workflow on the CA's local machine (does not sync to platform).</summary>
    Task<Result> SetActiveAsync(Guid workflowDefinitionId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>Sets the workflow-level preferred send time (local wall-clock) used for CSV/WhatsApp scheduling.</summary>
    Task<Result> SetPreferredSendTimeAsync(
        Guid workflowDefinitionId,
        TimeOnly? preferredSendTime,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a new WorkflowDefinition on the CA's local machine.</summary>
    Task<Result<Guid>> CreateDefinitionAsync(
        string moduleType,
        string? filingTypeCode,
        string name,
        string? description,
        bool isDefault = true,
        bool isActive = true,
        CancellationToken cancellationToken = default);
}
