/*
 * Classifies send failures as recipient not on WhatsApp, session required, or transient.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public enum WhatsAppSendFailureKind
{
    RecipientNotOnWhatsApp = 1,
    SessionRequired = 2,
    Transient = 3,
}
