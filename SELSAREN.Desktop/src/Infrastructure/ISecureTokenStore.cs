/*
 * Contract for storing and clearing credentials. It covers the session access and refresh tokens,
 * a license key, and the WhatsApp access token and two-step PIN. The two session tokens are saved
 * together in one call, while every other value is saved and cleared on its own. Each getter may
 * return null.
 */
namespace SELSAREN.Desktop.Infrastructure;

public interface ISecureTokenStore
{
    string? GetAccessToken();

    string? GetRefreshToken();

    string? GetLicenseKey();

    string? GetWhatsAppAccessToken();

    string? GetWhatsAppTwoStepPin();

    void SaveTokens(string accessToken, string refreshToken);

    void SaveLicenseKey(string licenseKey);
    void SaveWhatsAppAccessToken(string accessToken);
    void SaveWhatsAppTwoStepPin(string pin);

    void ClearTokens();

    void ClearLicenseKey();
    void ClearWhatsAppAccessToken();
    void ClearWhatsAppTwoStepPin();

    void ClearAll();
}
