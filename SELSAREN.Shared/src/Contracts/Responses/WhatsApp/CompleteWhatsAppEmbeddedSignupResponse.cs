namespace SELSAREN.Shared.Contracts.Responses.WhatsApp;

/// <summary>
/// What the platform hands back once it has exchanged the signup code: the business token and the
/// ids the desktop then stores.
/// </summary>
public record CompleteWhatsAppEmbeddedSignupResponse
{
    public string AccessToken { get; init; } = string.Empty;
    public string PhoneNumberId { get; init; } = string.Empty;
    public string WabaId { get; init; } = string.Empty;
    public string? Warning { get; init; }
    public bool WebhookSubscribed { get; init; }
}
