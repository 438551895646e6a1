namespace SELSAREN.Desktop.Views;

/// <summary>
/// User-facing labels for internal status, channel, and outcome codes.
///
/// The stored values (in the database and over the API) are the
/// developer-facing codes that the whole backend contract is built
/// against, and are intentionally not visible to users. Every place the
/// desktop shell shows one of those codes as text goes through this
/// class first, so no enum name or internal code ever reaches the UI.
/// </summary>
internal static class UiDisplayNames
{
    /// <summary>Label for a customer approval state.</summary>
    /// <param name="status">The raw <c>ApprovalStatus</c> code.</param>
    /// <returns>Sentence-case approval wording, or <paramref name="status"/> unchanged for an unknown code.</returns>
    public static string ApprovalStatus(string status)
    {
        // Unknown codes pass through as given, so a null that reached the default arm would come
        // back as null; null is caught earlier by the "All" arm, which maps it to "All" like the
        // empty string.
        return status switch
        {
            "Draft" => "Needs approval",
            "Pending" => "Waiting on WhatsApp",
            "Approved" => "Approved",
            "Rejected" => "Rejected",
            "Paused" => "Paused",
            "NotApplicable" => "Not required",
            "All" or "" or null => "All",
            _ => status
        };
    }

    /// <summary>Label for a batch or run state.</summary>
    /// <param name="status">The raw <c>BulkBatchStatus</c> / <c>BulkRunStatus</c> code.</param>
    /// <returns>Sentence-case state wording, or <paramref name="status"/> unchanged for an unknown code.</returns>
    public static string BatchStatus(string status)
    {
        // Empty and null both read as "All", meaning no filter; an unrecognised code is shown raw
        // rather than hidden, and the null-coalescing default keeps the return non-null.
        return status switch
        {
            "Queued" => "Queued",
            "Sending" => "Sending",
            "Completed" => "Completed",
            "CompletedWithFailures" => "Completed with failures",
            "Cancelled" => "Cancelled",
            "All" or "" or null => "All",
            _ => status ?? string.Empty
        };
    }

    /// <summary>Label for a per-recipient row status.</summary>
    /// <param name="status">The raw <c>BulkRecipientStatus</c> code.</param>
    /// <returns>Sentence-case status wording, or <paramref name="status"/> unchanged for an unknown code.</returns>
    public static string RowStatus(string status)
    {
        // Both intro outcomes get spaced wording; every other code except the "All" group already
        // reads as its own label.
        return status switch
        {
            "Pending" => "Pending",
            "Sending" => "Sending",
            "Sent" => "Sent",
            "Failed" => "Failed",
            "Cancelled" => "Cancelled",
            "IntroSent" => "Intro sent",
            "IntroSkipped" => "Intro skipped",
            "All" or "" or null => "All",
            _ => status ?? string.Empty
        };
    }

    /// <summary>Label for a delivery channel filter value, where "All" means no filter.</summary>
    /// <param name="channel">The raw channel value as sent to the service.</param>
    /// <returns>Channel display name, or <paramref name="channel"/> unchanged for an unknown value.</returns>
    public static string Channel(string channel)
    {
        // Only the two WhatsApp channel codes are reworded; anything else, such as a new channel,
        // appears as its raw code until an arm is added here.
        return channel switch
        {
            "WhatsAppApi" => "WhatsApp API",
            "WhatsAppDesktop" => "WhatsApp Desktop",
            "All" or "" or null => "All",
            _ => channel ?? string.Empty
        };
    }
}
