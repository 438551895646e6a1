using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Workflows;

/// <summary>
/// Admin-only workflow preview: render step templates with sample data (default) or send real provider calls.
/// </summary>
public interface IWorkflowTestService
{
    /// <summary>Loads a work item and any stored send receipts for placeholder substitution.</summary>
    Task<Result<WorkflowTestSampleData>> LoadSampleFromWorkItemAsync(
        Guid workItemId,
        string? expectedModuleType = null,
        CancellationToken cancellationToken = default);

    /// <summary>Renders WhatsApp or SMS body text without calling providers.</summary>
    Task<Result<string>> RenderStepAsync(
        WorkflowTestStepInput step,
        WorkflowTestSampleData sample,
        CancellationToken cancellationToken = default);

    /// <summary>Sends a single step through the configured provider (admin test only).</summary>
    Task<Result<string>> SendStepAsync(
        WorkflowTestStepInput step,
        WorkflowTestSampleData sample,
        CancellationToken cancellationToken = default);
}
