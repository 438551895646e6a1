/*
 * Converts a free-text payment frequency label into a recurrence frequency plus an interval,
 * expressing quarterly and half-yearly as monthly recurrences every 3 and 6 months.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Modules.WorkItems;

/// <summary>
/// Maps Excel-style <c>PaymentFrequency</c> labels to a <see cref="RecurrenceFrequency"/> and interval;
/// unknown or blank labels fall back to yearly.
/// </summary>
public static class PaymentFrequencyMapper
{
    public static (RecurrenceFrequency RecurrenceFrequency, int Interval) Map(string? paymentFrequency)
    {
        if (string.IsNullOrWhiteSpace(paymentFrequency))
        {
            return (RecurrenceFrequency.Yearly, 1);
        }

        // Upper-casing and stripping hyphens and spaces lets spelling variants meet one case:
        // "Semi-Annual" and "semi annual" both become "SEMIANNUAL" and map to Monthly with
        // interval 6, while unmatched text drops to the yearly default.
        var normalized = paymentFrequency.Trim().ToUpperInvariant()
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);

        return normalized switch
        {
            "M" or "MONTHLY" => (RecurrenceFrequency.Monthly, 1),
            "Q" or "QLY" or "QUARTERLY" => (RecurrenceFrequency.Monthly, 3),
            "HY" or "HALFYEARLY" or "SEMIANNUAL" or "SEMIANNUALLY" or "HALFYEAR" => (RecurrenceFrequency.Monthly, 6),
            "Y" or "YR" or "YEARLY" or "ANNUAL" or "ANNUALLY" => (RecurrenceFrequency.Yearly, 1),
            "W" or "WEEKLY" => (RecurrenceFrequency.Weekly, 1),
            "D" or "DAILY" => (RecurrenceFrequency.Daily, 1),
            _ => (RecurrenceFrequency.Yearly, 1)
        };
    }
}
