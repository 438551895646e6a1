/*
 * Customer states: active, inactive or pending, numbered 1 to 3.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum CustomerStatus
{
    Active = 1,
    Inactive = 2,
    Pending = 3
}
