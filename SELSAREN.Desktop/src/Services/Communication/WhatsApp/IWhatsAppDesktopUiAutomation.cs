/*
 * Drives the WhatsApp Desktop UI, and each call takes the process names to look for. Callers can
 * focus a ready window within a timeout, press Enter to send and probe the login state. They can
 * detect blocking UI from invalid-recipient phrases and classify the open chat's contact using
 * unsaved and saved phrases. They can also try adding a contact by clicking at offsets from the
 * right and the top.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public interface IWhatsAppDesktopUiAutomation
{
    Task FocusReadyWindowAsync(
        IReadOnlyList<string> processNames,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);

    /// <summary>Presses Enter to send.</summary>
    Task PressEnterToSendAsync(
        IReadOnlyList<string> processNames,
        CancellationToken cancellationToken = default);

    /// <summary>Returns true if WhatsApp Desktop looks logged in.</summary>
    bool TryProbeLoggedIn(IReadOnlyList<string> processNames);

    WhatsAppUiIssue DetectBlockingUi(
        IReadOnlyList<string> processNames,
        IReadOnlyList<string> invalidRecipientPhrases);

    WhatsAppContactProbeResult ProbeOpenChatContact(
        IReadOnlyList<string> processNames,
        string phoneDigits,
        IReadOnlyList<string> unsavedContactPhrases,
        IReadOnlyList<string> savedContactPhrases);

    Task<bool> TryAddContactAsync(
        IReadOnlyList<string> processNames,
        string displayName,
        int clickXFromRight,
        int clickYFromTop,
        TimeSpan settle,
        CancellationToken cancellationToken = default);
}
