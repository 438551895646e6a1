/*
 * Contract for the WhatsApp API access token and two-step PIN. GetTwoStepPin may return null,
 * while EnsureTwoStepPin always returns a string.
 */
namespace SELSAREN.Desktop.Infrastructure;

public interface IWhatsAppApiCredentialStore
{
    string? GetAccessToken();
    void SaveAccessToken(string accessToken);
    void ClearAccessToken();

    string? GetTwoStepPin();
    string EnsureTwoStepPin();
    void SaveTwoStepPin(string pin);
    void ClearTwoStepPin();
}
