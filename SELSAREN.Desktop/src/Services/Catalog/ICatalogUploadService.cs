using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Each call uploads a single item, identified by its local id.
/// </summary>
public interface ICatalogUploadService
{
    /// <summary>Pushes a single workflow definition to the server.</summary>
    Task<Result> UploadWorkflowAsync(Guid workflowDefinitionId, CancellationToken cancellationToken = default);

    /// <summary>Pushes a single filing type to the server.</summary>
    Task<Result> UploadFilingTypeAsync(Guid filingTypeCacheId, CancellationToken cancellationToken = default);
}
