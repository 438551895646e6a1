namespace SELSAREN.Desktop.Services.WhatsApp;

/// <summary>
/// Snapshot of the WhatsApp API setup; subscription state does not affect IsConnected.
/// </summary>
public sealed class WhatsAppConnectionStatus
{
    public bool HasAccessToken { get; init; }
    public string? PhoneNumberId { get; init; }
    public string? WabaId { get; init; }
    public bool IsWabaSubscribed { get; init; }

    /// <summary>Sending-ready only when token, phone number id, and WABA id are all present.</summary>
    public bool IsConnected =>
        HasAccessToken
        && !string.IsNullOrWhiteSpace(PhoneNumberId)
        && !string.IsNullOrWhiteSpace(WabaId);
}

/// <summary>
/// Result of a connect attempt; Warning can carry a note even when Connected is true.
/// </summary>
public sealed class WhatsAppMetaConnectOutcome
{
    public bool Connected { get; init; }

    public string? Warning { get; init; }
}
