using System.ComponentModel;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Raises property change notifications so the UI can show the pause state and message.
/// </summary>
public interface IWhatsAppDesktopSessionGate : INotifyPropertyChanged
{
    bool IsPaused { get; }

    string? PauseMessage { get; }

    /// <summary>Returns true when a send may proceed; false when paused.</summary>
    bool EnsureReadyToSend();

    /// <summary>User clicked Ready.</summary>
    bool SignalReady();

    /// <summary>
    /// Pauses sending until SignalReady; a null message is allowed.
    /// </summary>
    void PauseForLogin(string? message = null);
}
