/*
 * Classifies free-text policy status as active or inactive, and turns any label into one of the
 * two constant strings.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Modules.WorkItems;

/// <summary>Maps Excel-style policy status text to <see cref="WorkItemStatus"/> for requirement engine gating.</summary>
public static class WorkItemStatusLabelMapper
{
    public const string Active = "Active";
    public const string Inactive = "Inactive";

    public static WorkItemStatus ToWorkItemStatus(string? policyStatus)
    {
        if (string.IsNullOrWhiteSpace(policyStatus))
        {
            return WorkItemStatus.Active;
        }

        // Only the listed words give Inactive, so blank, unknown and in-force text all count as
        // Active: "Lapsed " becomes Inactive after trimming, but "Expired" stays Active.
        return policyStatus.Trim().ToUpperInvariant() switch
        {
            "ACTIVE" or "INFORCE" or "IN FORCE" or "FORCE" => WorkItemStatus.Active,
            "INACTIVE" or "LAPSED" or "CANCELED" or "CANCELLED" or "DISCONTINUED" or "COMPLETED" or "CLOSED" or "PAIDUP" or "PAID UP" or "MATURED"
                or "SURRENDERED" or "PAUSED" => WorkItemStatus.Inactive,
            _ => WorkItemStatus.Active
        };
    }

    public static string NormalizeLabel(string? policyStatus)
    {
        var status = ToWorkItemStatus(policyStatus);
        return status == WorkItemStatus.Inactive ? Inactive : Active;
    }
}
