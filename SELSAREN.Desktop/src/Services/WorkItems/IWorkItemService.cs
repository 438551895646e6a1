/*
 * Declares local-database work-item operations: reference lookup, paged search with matching
 * count, detail load, LIC upsert, status change, occurrence completion and default workflow
 * lookup. Search and Count take the same query, status and module filters, so a list can page with
 * skip/take and use Count for the total.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.WorkItems;

/// <summary>LIC work item CRUD for the CA desktop (local database).</summary>
public interface IWorkItemService
{
    /// <summary>
    /// The optional filing type code comes after the cancellation token, so callers supply it by
    /// name.
    /// </summary>
    Task<WorkItem?> FindByReferenceAsync(
        string moduleType,
        string referenceNumber,
        CancellationToken cancellationToken = default,
        string? filingTypeCode = null);

    Task<IReadOnlyList<LicWorkItemListItem>> SearchAsync(
        string? query,
        WorkItemStatus? status,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default,
        string? moduleType = "LIC");

    Task<int> CountAsync(
        string? query,
        WorkItemStatus? status,
        CancellationToken cancellationToken = default,
        string? moduleType = "LIC");

    Task<LicWorkItemDetail?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Result<WorkItem>> UpsertLicAsync(UpsertLicWorkItemRequest request, CancellationToken cancellationToken = default);

    Task<Result> SetStatusAsync(Guid id, WorkItemStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// advanceToNextDueDate defaults to true; a caller must pass false to complete without
    /// advancing.
    /// </summary>
    Task<Result> MarkOccurrenceCompletedAsync(
        Guid workItemId,
        string? completionReason = null,
        bool advanceToNextDueDate = true,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the default active workflow definition for a module and optional filing type.</summary>
    Task<WorkflowDefinition?> FindDefaultWorkflowAsync(
        string moduleType,
        CancellationToken cancellationToken = default,
        string? filingTypeCode = null);
}
