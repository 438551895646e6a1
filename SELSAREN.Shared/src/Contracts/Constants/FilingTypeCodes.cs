namespace SELSAREN.Shared.Contracts.Constants;

/// <summary>
/// Canonical filing type codes for CA portal exports (SRS v1.28 §2.30).
/// </summary>
public static class FilingTypeCodes
{
    public const string Gst = "GST";
    public const string Roc = "ROC";
    public const string Tds = "TDS";
    public const string Itr = "ITR";

    /// <summary>
    /// Known codes offered to chartered accountants for deadline tracking.
    /// </summary>
    public static IReadOnlyList<string> AllForCa { get; } = [Gst, Roc, Tds, Itr];

    /// <summary>
    /// Matches a trimmed code case-insensitively and returns the canonical upper-case form, e.g. "
    /// gst " gives "GST"; null, blank or unknown input returns false with an empty result.
    /// </summary>
    public static bool TryNormalize(string filingTypeCode, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(filingTypeCode))
        {
            return false;
        }

        var match = AllForCa.FirstOrDefault(
            known => string.Equals(known, filingTypeCode.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return false;
        }

        normalized = match;
        return true;
    }

    /// <summary>
    /// Infers a filing type code from a title (falls back to <see cref="Gst"/>).
    /// </summary>
    public static string InferFromTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return Gst;
        }

        // Checks run in order and the first hit wins, so a title containing both "GST" and "TDS"
        // is treated as GST.
        var upper = title.Trim().ToUpperInvariant();
        if (upper.Contains("GSTR", StringComparison.Ordinal) || upper.Contains(Gst, StringComparison.Ordinal))
        {
            return Gst;
        }

        // Substring tests are loose: any title containing "CIN" or "ROC" anywhere, even inside
        // another word, maps to ROC.
        if (upper.Contains(Roc, StringComparison.Ordinal) || upper.Contains("CIN", StringComparison.Ordinal))
        {
            return Roc;
        }

        if (upper.Contains(Tds, StringComparison.Ordinal)
            || upper.Contains("24Q", StringComparison.Ordinal)
            || upper.Contains("26Q", StringComparison.Ordinal))
        {
            return Tds;
        }

        if (upper.Contains(Itr, StringComparison.Ordinal) || upper.Contains("INCOME TAX", StringComparison.Ordinal))
        {
            return Itr;
        }

        // Titles that match nothing fall back to GST, the same as blank titles, so callers cannot
        // tell a guess from a match.
        return Gst;
    }
}
