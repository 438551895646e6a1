using System.Text.Json;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// The one to five main-message variants of a one-time send. The compose screen, saved templates
/// and batches keep them in different shapes (five fixed slots, a JSON array with the first
/// message copied into Content), so every path goes through these rules to agree on one list.
/// </summary>
public static class OneTimeSendMessageSet
{
    /// <summary>The compose screen offers this many message slots.</summary>
    public const int SlotCount = 5;

    /// <summary>
    /// Blank slots are dropped so that a message in slot 3 with slots 1 and 2 empty still counts
    /// as the first variant; the surrounding whitespace the editor leaves is not sent.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string?>? slots) =>
        (slots ?? [])
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Select(message => message!.Trim())
            .ToList();

    /// <summary>
    /// Rows written before variants existed hold only Content, and a broken array must not lose
    /// the message either, so both fall back to Content.
    /// </summary>
    public static IReadOnlyList<string> Deserialize(string? messagesJson, string? content)
    {
        IReadOnlyList<string> messages = [];
        if (!string.IsNullOrWhiteSpace(messagesJson))
        {
            try
            {
                messages = Normalize(JsonSerializer.Deserialize<List<string?>>(messagesJson!));
            }
            catch (JsonException)
            {
            }
        }

        return messages.Count > 0 ? messages : Normalize([content]);
    }

    /// <summary>
    /// Always at least SlotCount entries, padded with empty text, so the five editor boxes can be
    /// filled by index.
    /// </summary>
    public static IReadOnlyList<string> ToSlots(IReadOnlyList<string?>? messages)
    {
        var slots = Normalize(messages).ToList();
        while (slots.Count < SlotCount)
            slots.Add(string.Empty);
        return slots;
    }
}
