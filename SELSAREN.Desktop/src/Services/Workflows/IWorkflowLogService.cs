namespace SELSAREN.Desktop.Services.Workflows;

/// <summary>Read-only access to denormalised workflow step executions for CA review.</summary>
public interface IWorkflowLogService
{
    /// <summary>Returns true when at least one execution row exists.</summary>
    Task<bool> HasAnyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page of flattened execution rows matching the request.
    /// </summary>
    Task<IReadOnlyList<WorkflowLogFlatItem>> SearchAsync(WorkflowLogSearchRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts rows for the same request so paging totals agree with SearchAsync.
    /// </summary>
    Task<int> CountAsync(WorkflowLogSearchRequest request, CancellationToken cancellationToken = default);
}
