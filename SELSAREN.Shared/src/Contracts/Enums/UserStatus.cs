/*
 * User states: active (1) or inactive (2); 0 names no member.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum UserStatus
{
    Active = 1,
    Inactive = 2
}
