/*
 * Handles the keywords an inbound WhatsApp message must match: parsing a configured list,
 * formatting a list for display, and testing a message body, with SUBMITTED and DONE as the
 * fallback when nothing usable is given.
 */
namespace SELSAREN.Shared.Contracts.Constants;

/// <summary>
/// Default inbound keywords that complete a work item workflow via WhatsApp (SRS §2.25C.8).
/// </summary>
public static class WhatsAppInboundKeywords
{
    public const string Submitted = "SUBMITTED";
    public const string Done = "DONE";

    public static IReadOnlyList<string> DefaultSubmittedKeywords { get; } = [Submitted, Done];

    /// <summary>
    /// Parses a comma-separated configuration value into a distinct keyword list.
    /// Empty or null configuration yields <see cref="DefaultSubmittedKeywords"/>.
    /// </summary>
    public static IReadOnlyList<string> ParseSubmittedKeywords(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            return DefaultSubmittedKeywords;
        }

        // Commas, semicolons and line breaks all separate entries; case-only duplicates keep the
        // first spelling, so "Done;done, SUBMITTED" yields [Done, SUBMITTED].
        var parsed = configured
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(keyword => keyword.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Input of separators only, such as ",;", parses to nothing and falls back to the
        // defaults.
        return parsed.Count == 0 ? DefaultSubmittedKeywords : parsed;
    }

    public static string FormatSubmittedKeywords(IEnumerable<string> keywords)
    {
        // Unlike parsing, formatting upper-cases each keyword, so ["done", "Done "] becomes
        // "DONE".
        var normalized = keywords
            .Select(keyword => keyword.Trim())
            .Where(keyword => keyword.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(keyword => keyword.ToUpperInvariant())
            .ToList();

        return normalized.Count == 0
            ? string.Join(", ", DefaultSubmittedKeywords)
            : string.Join(", ", normalized);
    }

    public static bool IsSubmittedKeyword(string? body, IReadOnlyList<string> keywords)
    {
        if (string.IsNullOrWhiteSpace(body) || keywords.Count == 0)
        {
            return false;
        }

        // The whole trimmed body must equal a keyword, so "done thanks" does not match DONE.
        var trimmed = body.Trim();
        return keywords.Any(
            keyword => string.Equals(trimmed, keyword, StringComparison.OrdinalIgnoreCase));
    }
}
