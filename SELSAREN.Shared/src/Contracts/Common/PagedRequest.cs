/*
 * Paging input that defaults to page 1 with 50 items per page.
 */
namespace SELSAREN.Shared.Contracts.Common;

public record PagedRequest
{
    public int PageNumber { get; init; } = 1;

    public int PageSize { get; init; } = 50;

}
