/*
 * Lower-case string codes for the admin and super roles.
 */
namespace SELSAREN.Shared.Contracts.Constants;

public static class RoleCodes
{
    public const string Admin = "admin";
    public const string Super = "super";
}
