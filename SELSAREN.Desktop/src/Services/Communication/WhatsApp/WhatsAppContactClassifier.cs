/*
 * Classifies the open chat as a saved or unsaved contact from UI texts by checking signals in a
 * fixed order. An unsaved phrase anywhere comes first, then the phone number in the header, then a
 * saved phrase anywhere, and finally any header text that looks like a contact name. The first
 * signal that matches returns a decisive result with a reason tag, and if none match the result is
 * Unsaved and not decisive.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public static class WhatsAppContactClassifier
{
    public static WhatsAppContactProbeResult Classify(
        string phoneDigits,
        IReadOnlyList<string> headerTexts,
        IReadOnlyList<string> allTexts,
        IReadOnlyList<string> unsavedPhrases,
        IReadOnlyList<string> savedPhrases)
    {
        var phone = WhatsAppDeepLink.NormalizePhone(phoneDigits);
        var header = Normalize(headerTexts);
        var all = Normalize(allTexts);

        // Unsaved: unsaved phrase anywhere, or the phone number in the header.
        // These signals are checked before the name-in-header heuristic.
        if (ContainsAnyPhrase(all, unsavedPhrases))
            return new WhatsAppContactProbeResult(WhatsAppContactSaveState.Unsaved, "unsaved-phrase", true);

        // When the normalized phone is empty, the phone-in-header check is skipped entirely.
        if (!string.IsNullOrEmpty(phone) && header.Any(t => IsPhoneHeader(t, phone)))
            return new WhatsAppContactProbeResult(WhatsAppContactSaveState.Unsaved, "phone-in-header", true);

        // Saved (leads over the name-in-header heuristic).
        if (ContainsAnyPhrase(all, savedPhrases))
            return new WhatsAppContactProbeResult(WhatsAppContactSaveState.Saved, "saved-phrase", true);

        // A name-like header is consulted only after both phrase lists, so an explicit saved or
        // unsaved phrase always wins over this heuristic.
        if (header.Any(t => LooksLikeSavedContactName(t, phone)))
            return new WhatsAppContactProbeResult(WhatsAppContactSaveState.Saved, "named-header", true);

        // IsDecisive false lets callers tell this default guess apart from a real signal.
        return new WhatsAppContactProbeResult(WhatsAppContactSaveState.Unsaved, "inconclusive", false);
    }

    /// <summary>Backward-compatible overload: probes against one combined text set.</summary>
    public static WhatsAppContactProbeResult Classify(
        string phoneDigits,
        IReadOnlyList<string> uiTexts,
        IReadOnlyList<string> unsavedPhrases,
        IReadOnlyList<string> savedPhrases) =>
        Classify(phoneDigits, uiTexts, uiTexts, unsavedPhrases, savedPhrases);

    /// <summary>
    /// Blank entries are removed, the rest are trimmed, and exact duplicates are dropped while the
    /// first occurrence keeps its order.
    /// </summary>
    private static List<string> Normalize(IReadOnlyList<string> texts) =>
        texts.Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

    private static bool ContainsAnyPhrase(IReadOnlyList<string> texts, IReadOnlyList<string> phrases)
    {
        foreach (var phrase in phrases)
        {
            if (string.IsNullOrWhiteSpace(phrase))
                continue;
            var needle = phrase.Trim();
            foreach (var text in texts)
            {
                // This is a case-insensitive substring match, so a phrase matches even when it is
                // only part of a longer UI text.
                if (text.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    private static bool IsPhoneHeader(string text, string phoneDigits)
    {
        if (!LooksPhoneLike(text))
            return false;

        var digits = WhatsAppDeepLink.NormalizePhone(text);
        // Fewer than eight digits is too short to compare against the phone number.
        if (digits.Length < 8)
            return false;

        // The header matches on exact equality, or when one number's digits end the other's, or on
        // the last ten digits in either direction. For example, header digits 01701234567 against
        // phone 491701234567 match because both end in 1701234567.
        return digits == phoneDigits
               || phoneDigits.EndsWith(digits, StringComparison.Ordinal)
               || digits.EndsWith(TakeLast(phoneDigits, 10), StringComparison.Ordinal)
               || phoneDigits.EndsWith(TakeLast(digits, 10), StringComparison.Ordinal);
    }

    private static bool LooksLikeSavedContactName(string text, string phoneDigits)
    {
        if (IsChrome(text) || LooksPhoneLike(text))
            return false;

        if (text.Length < 2 || text.Length > 80)
            return false;

        if (!text.Any(char.IsLetter))
            return false;

        var digits = WhatsAppDeepLink.NormalizePhone(text);
        // Text whose eight or more digits equal the phone number, or end it, is not accepted as a
        // contact name.
        if (digits.Length >= 8 && !string.IsNullOrEmpty(phoneDigits)
            && (digits == phoneDigits || phoneDigits.EndsWith(digits, StringComparison.Ordinal)))
        {
            return false;
        }

        return true;
    }

    private static bool LooksPhoneLike(string text)
    {
        var letters = 0;
        var digits = 0;
        foreach (var c in text)
        {
            if (char.IsLetter(c))
                letters++;
            else if (char.IsDigit(c))
                digits++;
        }

        // Text counts as phone-like with at least eight digits and at least twice as many digits
        // as letters. "+49 170 1234567" (12 digits, 0 letters) qualifies, but "Anna 2024" does
        // not.
        return digits >= 8 && digits >= letters * 2;
    }

    private static bool IsChrome(string text)
    {
        // This is an exact match against the labels, ignoring case, so longer texts that merely
        // contain a label are not treated as chrome here.
        if (ChromeTokens.Contains(text))
            return true;

        // WhatsApp unread-chat title on some WebView2 builds: "(N) WhatsApp".
        var trimmed = text.Trim();
        if (trimmed.StartsWith('(') && trimmed.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase))
            return true;

        return trimmed.Equals("WhatsApp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A string no longer than count is returned whole.
    /// </summary>
    private static string TakeLast(string value, int count) =>
        value.Length <= count ? value : value[^count..];

    private static readonly HashSet<string> ChromeTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "WhatsApp", "Search", "Chats", "Chat", "Archived", "Status", "Communities",
        "Channels", "Settings", "Filters", "Unread", "Favourites", "Favorites", "Mute",
        "Call", "Video", "Voice", "Send", "Photo", "Camera", "Emoji", "Document",
        "You", "Message", "Online", "Typing", "New chat", "Menu", "More", "Back",
        "Type a message", "Chat list", "Search or start a new chat",
    };
}
