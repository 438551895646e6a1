namespace SELSAREN.Shared.Contracts.Enums;

/// <summary>
/// Two WhatsApp and two e-mail variants, plus SMS and in-app, each with its own fixed value.
/// </summary>
public enum CommunicationProvider
{
    WhatsAppDesktop = 1,
    WhatsAppApi = 2,
    EmailSmtp = 3,
    EmailApi = 4,
    Sms = 5,
    App = 6,
}
