/*
 * Holds user-facing text: a checklist for keeping WhatsApp Desktop ready while auto-send runs, and
 * a pause message asking the user to log in and click Ready.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public static class WhatsAppReadinessGuidance
{
    public const string Checklist =
        "Keep WhatsApp Desktop open and logged in. Do not lock the screen, sleep the PC, or use the mouse/keyboard while auto-send is running. Leave the PC plugged in when possible.";

    public const string SessionPauseMessage =
        "WhatsApp logged out or is not ready. Log in to WhatsApp Desktop, then click Ready to resume the batch.";
}
