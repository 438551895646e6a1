namespace SELSAREN.Shared.Contracts.Enums;

/// <summary>
/// Two WhatsApp and two e-mail variants, plus SMS and in-app, each with its own fixed value.
/// </summary>
public enum CommunicationProvider
{
    /// <summary>
    /// No provider chosen; the consumer picks one.
    /// </summary>
    None = 0,
    WhatsAppDesktop = 1,
    WhatsAppApi = 2,
    EmailSmtp = 3,
    EmailApi = 4,
    Sms = 5,
    App = 6,
    /// <summary>
    /// The channel of a message template, whichever WhatsApp provider sends it.
    /// </summary>
    WhatsApp = 7,
    RcsMobile = 8,
    WhatsAppWebPlaywright = 9,
    Telerivet = 10,
    Email = 11,
    Manual = 12,
}
