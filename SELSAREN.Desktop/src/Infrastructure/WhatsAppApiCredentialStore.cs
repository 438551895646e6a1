/*
 * Wraps the secure token store for the WhatsApp API access token and two-step PIN. Each member
 * passes straight through, except EnsureTwoStepPin, which returns a valid stored PIN or creates,
 * saves and returns a new one.
 */
using System.Security.Cryptography;

namespace SELSAREN.Desktop.Infrastructure;

public sealed class WhatsAppApiCredentialStore : IWhatsAppApiCredentialStore
{
    private readonly ISecureTokenStore _secureTokenStore;

    public WhatsAppApiCredentialStore(ISecureTokenStore secureTokenStore)
    {
        _secureTokenStore = secureTokenStore;
    }

    public string? GetAccessToken() => _secureTokenStore.GetWhatsAppAccessToken();

    public void SaveAccessToken(string accessToken) => _secureTokenStore.SaveWhatsAppAccessToken(accessToken);

    public void ClearAccessToken() => _secureTokenStore.ClearWhatsAppAccessToken();

    public string? GetTwoStepPin() => _secureTokenStore.GetWhatsAppTwoStepPin();

    public string EnsureTwoStepPin()
    {
        var existing = GetTwoStepPin();
        // A stored PIN is reused only if it is exactly six characters that all pass char.IsDigit;
        // null, blank or malformed values are replaced.
        if (!string.IsNullOrWhiteSpace(existing) && existing.Length == 6 && existing.All(char.IsDigit))
        {
            return existing;
        }

        // The upper bound is exclusive, so values run from 0 to 999999, and "D6" pads with zeros:
        // 42 becomes "000042".
        var generated = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        SaveTwoStepPin(generated);
        return generated;
    }

    public void SaveTwoStepPin(string pin) => _secureTokenStore.SaveWhatsAppTwoStepPin(pin);

    public void ClearTwoStepPin() => _secureTokenStore.ClearWhatsAppTwoStepPin();
}
