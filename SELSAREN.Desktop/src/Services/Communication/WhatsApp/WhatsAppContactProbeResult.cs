namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>Outcome of a WhatsApp contact save-state probe.</summary>
public readonly record struct WhatsAppContactProbeResult(
    WhatsAppContactSaveState State,
    string Reason,
    bool IsDecisive);
