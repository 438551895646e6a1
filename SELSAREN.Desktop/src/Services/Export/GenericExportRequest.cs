/*
 * Holds three optional, init-only filters for a generic export: query text, work item status and
 * module type.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Export;

public sealed class GenericExportRequest
{
    public string? Query { get; init; }

    public WorkItemStatus? Status { get; init; }

    public string? ModuleType { get; init; }
}
