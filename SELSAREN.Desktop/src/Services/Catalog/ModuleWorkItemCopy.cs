/*
 * Maps a module type to the nouns and completion wording shown in work-item screens. The CA module
 * gets filing and document-submission wording, and every other module gets payment and policy
 * wording for completion and skip messages.
 */
using SELSAREN.Shared.Contracts.Constants;

namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Centralises the small vocabulary differences between SELSAREN work-item modules.
/// Policy, Filing, Student and Patient share the action/button patterns, so UI flows
/// should not need separate button labels merely because the domain noun changed.
/// </summary>
public static class ModuleWorkItemCopy
{
    /// <summary>
    /// Compares the raw text, ignoring case, without normalising it first, and null gives false.
    /// </summary>
    public static bool IsCa(string? moduleType) =>
        string.Equals(moduleType, "CA", StringComparison.OrdinalIgnoreCase);

    public static bool UsesFilingTypes(string? moduleType) => IsCa(moduleType);

    public static string Singular(string? moduleType)
    {
        // Input that cannot be normalised gets the generic noun "work item".
        if (!ModuleTypes.TryNormalize(moduleType, out var normalized)) return "work item";
        // Only these four normalised values have their own noun, and any other normalised module
        // also falls to "work item".
        return normalized switch
        {
            "LIC" => "policy",
            "CA" => "filing",
            "School" => "student",
            "Doctor" => "patient",
            _ => "work item"
        };
    }

    public static string SingularTitle(string? moduleType)
    {
        var singular = Singular(moduleType);
        // Upper-cases only the first character, so "work item" becomes "Work item"; the empty
        // check guards the index.
        return string.IsNullOrEmpty(singular) ? singular : char.ToUpperInvariant(singular[0]) + singular[1..];
    }

    public static string NewActionLabel(string? moduleType) => $"New {Singular(moduleType)}";

    public static string CompletionAction(string? moduleType) => IsCa(moduleType)
        ? "Documents submitted"
        : "Mark paid";

    public static string CompletionReason(string? moduleType) => IsCa(moduleType)
        ? "DocumentsSubmitted"
        : "Paid";

    /// <summary>
    /// Every non-CA module, including School and Doctor, gets the policy wording here.
    /// </summary>
    public static string InactiveSkipReason(string? moduleType) => IsCa(moduleType)
        ? "Filing status is inactive"
        : "Policy status is inactive";

    public static string PendingCompletionOnlyMessage(string? moduleType) => IsCa(moduleType)
        ? "Only pending occurrences can be marked as documents submitted."
        : "Only pending occurrences can be marked paid.";
}
