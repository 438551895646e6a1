/*
 * Device states: active (1) or revoked (2); 0 names no member.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum DeviceStatus
{
    Active = 1,
    Revoked = 2
}
