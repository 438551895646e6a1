namespace SELSAREN.Desktop.Configuration;

public sealed class WhatsAppDesktopOptions
{
    public const string SectionName = "WhatsAppDesktop";

    public bool Enabled { get; set; } = true;
    public string DeepLinkBaseUrl { get; set; } = "whatsapp://send";
    public bool AutoSendEnabled { get; set; } = true;

    /// <summary>
    /// How long to wait after the deep link activates WhatsApp for its chat window
    /// to become queryable before UIAutomation gives up.
    /// </summary>
    public double WindowReadyTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// Bounds for the delay between opening the chat and sending.
    /// </summary>
    public int MinReviewDelayMs { get; set; } = 800;
    /// <summary>
    /// At 25 ms per character, a 100-character message adds 2500 ms before jitter, and that total
    /// must fit these 800–4500 ms bounds.
    /// </summary>
    public int MaxReviewDelayMs { get; set; } = 4500;

    /// <summary>Per-character time added to the review delay.</summary>
    public int MsPerCharacter { get; set; } = 25;

    /// <summary>Random jitter, in milliseconds, applied to the computed review delay.</summary>
    public int ReviewJitterMs { get; set; } = 400;

    /// <summary>Floor/ceiling for the pause after Send is clicked.</summary>
    public int MinPostSendSettleMs { get; set; } = 600;
    public int MaxPostSendSettleMs { get; set; } = 1500;

    /// <summary>
    /// Candidate WhatsApp Desktop process names, tried in priority order.
    /// </summary>
    public string[] WhatsAppProcessNames { get; set; } =
        ["WhatsApp.Root", "WhatsApp", "WhatsApp.Beta"];

    /// <summary>
    /// Bounds for the delay between two messages.
    /// </summary>
    public int MinSecondsBetweenMessages { get; set; } = 45;
    /// <summary>
    /// A 45-second minimum gap alone allows up to 80 messages an hour (3600 / 45), so the hourly
    /// cap of 25 is the tighter limit.
    /// </summary>
    public int MaxSecondsBetweenMessages { get; set; } = 120;

    /// <summary>Caps on the number of messages sent per hour and per day.</summary>
    public int MaxMessagesPerHour { get; set; } = 25;
    /// <summary>
    /// At 25 per hour, reaching 150 in a day takes at least 6 hours of sending.
    /// </summary>
    public int MaxMessagesPerDay { get; set; } = 150;

    /// <summary>
    /// Local wall-clock window during which no messages are sent.
    /// </summary>
    public TimeOnly QuietHoursStart { get; set; } = new(21, 0);
    /// <summary>
    /// The start (21:00) is later than the end (08:00), so the quiet window spans midnight into the
    /// next morning.
    /// </summary>
    public TimeOnly QuietHoursEnd { get; set; } = new(8, 0);

    /// <summary>
    /// After Send is clicked, how long to watch for a recipient-validation failure.
    /// </summary>
    public double RecipientValidationTimeoutSeconds { get; set; } = 3;

    /// <summary>
    /// Substrings (case-insensitive) indicating the number couldn't be resolved.
    /// </summary>
    public string[] InvalidRecipientPhrases { get; set; } =
    [
        "Phone number shared via url is invalid",
        "phone number shared via url is invalid",
        "invalid phone",
        "Invite to WhatsApp",
        "isn't on WhatsApp",
        "is not on WhatsApp",
        "No WhatsApp account",
        "couldn't find a WhatsApp account",
    ];

    /// <summary>
    /// Substrings that indicate the opened chat belongs to an unsaved contact.
    /// </summary>
    public string[] UnsavedContactPhrases { get; set; } =
    [
        "Add to contacts",
        "Add contact",
        "Create contact",
        "not in your contacts",
        "isn't in your contacts",
        "is not in your contacts",
    ];

    /// <summary>Substrings that indicate the opened chat belongs to a saved contact.</summary>
    public string[] SavedContactPhrases { get; set; } = ["View contact", "Edit contact", "Contact info"];

    /// <summary>
    /// How long to poll for the saved/unsaved contact indicator before treating it as unknown.
    /// </summary>
    public double ContactProbeTimeoutSeconds { get; set; } = 8;

    /// <summary>
    /// Offset of the "Add to contacts" button's center from the chat window's
    /// right and top edges.
    /// </summary>
    public int AddContactClickXFromRight { get; set; } = 72;
    /// <summary>
    /// For an 800-pixel-wide window, the click lands at x = 800 − 72 = 728 and y = 48 from the top.
    /// </summary>
    public int AddContactClickYFromTop { get; set; } = 48;

    /// <summary>
    /// Delay after clicking "Add to contacts" before probing again.
    /// </summary>
    public int AddContactSettleMs { get; set; } = 600;

    /// <summary>
    /// Bounds for the random delay between a step's intro message and its main message.
    /// </summary>
    public int IntroToMainJitterMinSeconds { get; set; } = 30;
    /// <summary>
    /// The intro and main messages of one step are 30 to 90 seconds apart.
    /// </summary>
    public int IntroToMainJitterMaxSeconds { get; set; } = 90;
}
