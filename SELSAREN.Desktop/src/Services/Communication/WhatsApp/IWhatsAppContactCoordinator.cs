namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Outcome after we ensure the recipient exists in WhatsApp before the first full message.
/// </summary>
public enum WhatsAppContactSaveState
{
    Saved = 1,
    Unsaved = 2
}

/// <summary>
/// Opens an intro chat and checks whether the contact is saved.
/// </summary>
public interface IWhatsAppContactCoordinator
{
    /// <param name="phone">Digits including country code (same as batch row MobileNumber).</param>
    /// <param name="displayName">Batch row CustomerName / title for the saved contact.</param>
    Task<WhatsAppContactSaveState> PrepareIntroAsync(string phone, string displayName, CancellationToken cancellationToken = default);
}
