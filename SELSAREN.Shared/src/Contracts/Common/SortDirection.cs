/*
 * Sort order: Ascending is 0, so it is the default value.
 */
namespace SELSAREN.Shared.Contracts.Common;

public enum SortDirection
{
    Ascending = 0,
    Descending = 1
}
