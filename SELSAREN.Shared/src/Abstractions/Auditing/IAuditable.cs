/*
 * Creation and last-change timestamps, with offsets, for implementing types.
 */
namespace SELSAREN.Shared.Abstractions.Auditing;

public interface IAuditable
{
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset ModifiedOn { get; set; }
}
