/*
 * Adds nullable Guid ids of the creating and modifying user to those timestamps.
 */
namespace SELSAREN.Shared.Abstractions.Auditing;

public interface IUserAuditable : IAuditable
{
    public Guid? CreatedBy { get; set; }
    public Guid? ModifiedBy { get; set; }
}
