/*
 * License states numbered 1 to 4: active, expired, revoked and suspended.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum LicenseStatus
{
    Active = 1,
    Expired = 2,
    Revoked = 3,
    Suspended = 4
}
