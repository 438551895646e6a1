/*
 * One filter criterion: property name, operator and value, all strings defaulting to empty.
 */
namespace SELSAREN.Shared.Contracts.Common;

public record FilterRequest
{
    public string PropertyName { get; init; } = string.Empty;

    public string Operator { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;

}
