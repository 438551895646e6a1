/*
 * One page of items with its position, size and the total count behind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELSAREN.Shared.Contracts.Common;

public record PagedResponse<T>
{
    public IReadOnlyList<T> Items { get; init; } = [];

    public int PageNumber { get; init; } = 1;

    public int PageSize { get; init; } = 50;

    public int TotalCount { get; init; }

    /// <summary>
    /// 0 items give 0 pages; 101 items at size 50 give 3; a PageSize below 1 counts as 1.
    /// </summary>
    public int TotalPages =>
        TotalCount == 0
            ? 0
            : (int)Math.Ceiling(TotalCount / (double)Math.Max(PageSize, 1));

}
