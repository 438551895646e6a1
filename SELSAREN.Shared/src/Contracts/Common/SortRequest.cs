/*
 * One sort key, a field name and a direction that is ascending by default.
 */
namespace SELSAREN.Shared.Contracts.Common;

public record SortRequest
{
    public string Field { get; init; } = string.Empty;

    public SortDirection Direction { get; init; } = SortDirection.Ascending;
}
