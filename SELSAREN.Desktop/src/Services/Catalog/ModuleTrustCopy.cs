/*
 * Picks the short and long marketing lines shown for a module, and the organization name to
 * display. Each method first normalizes the module through ModuleTypes.TryNormalize. When the
 * module is null or not recognised, it falls back to generic copy.
 */
using SELSAREN.Shared.Contracts.Constants;

namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Module-aware trust copy.
/// </summary>
public static class ModuleTrustCopy
{
    /// <summary>
    /// Used by OrganizationDisplayName when no organization name is given.
    /// </summary>
    public const string DefaultOrganizationDisplayName = "NorbeRia";

    /// <summary>
    /// A recognised module with no case of its own gets the same generic line as an unrecognised
    /// one.
    /// </summary>
    public static string ShortLine(string? moduleType) =>
        ModuleTypes.TryNormalize(moduleType, out var normalized)
            ? normalized switch
            {
                "CA" => "Built for CAs & Company Secretaries",
                "LIC" => "Built for LIC advisors",
                "School" => "Built for schools & admins",
                "Doctor" => "Built for clinics & practices",
                _ => "Send messages that matter",
            }
            : "Send messages that matter";

    /// <summary>
    /// Same fallback rules as ShortLine, with a longer sentence for each module.
    /// </summary>
    public static string LongLine(string? moduleType) =>
        ModuleTypes.TryNormalize(moduleType, out var normalized)
            ? normalized switch
            {
                "CA" =>
                    "Trusted by Chartered Accountants and Company Secretaries who keep every filing on time.",
                "LIC" =>
                    "Trusted by LIC agents who never miss a renewal conversation.",
                "School" =>
                    "Trusted by schools that keep fee reminders personal and on schedule.",
                "Doctor" =>
                    "Trusted by clinics that keep follow-ups warm and never late.",
                _ => "WhatsApp reminders and one-time sends, organized for your practice.",
            }
            : "WhatsApp reminders and one-time sends, organized for your practice.";

    /// <summary>
    /// A null, empty or whitespace-only name gives the default; any other name is returned trimmed.
    /// </summary>
    public static string OrganizationDisplayName(string? organizationName) =>
        string.IsNullOrWhiteSpace(organizationName)
            ? DefaultOrganizationDisplayName
            : organizationName!.Trim();
}
