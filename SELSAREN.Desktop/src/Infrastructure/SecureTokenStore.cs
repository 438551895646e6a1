using Windows.Security.Credentials;

namespace SELSAREN.Desktop.Infrastructure;

/// <summary>
/// Tokens live in the Windows Credential Manager (Generic credentials) under the configured
/// credential resource name, username <c>AccessToken</c> / <c>RefreshToken</c>.
/// Save = delete-then-add (the canonical upsert); clear swallows a missing credential
/// (<see cref="PasswordVault.Retrieve"/> throws NotFound) so clearing an already-empty vault
/// is a no-op rather than an error.
/// </summary>
public sealed class SecureTokenStore : ISecureTokenStore
{
    private readonly string _resourceName;

    private const string AccessTokenUser = "AccessToken";
    private const string RefreshTokenUser = "RefreshToken";
    private const string LicenseKeyUser = "LicenseKey";
    private const string WhatsAppAccessTokenUser = "WhatsAppBusinessAccessToken";
    private const string WhatsAppTwoStepPinUser = "WhatsAppBusinessTwoStepPin";

    public SecureTokenStore(string credentialResourceName)
    {
        _resourceName = credentialResourceName;
    }

    public string? GetAccessToken() => Read(AccessTokenUser);

    public string? GetRefreshToken() => Read(RefreshTokenUser);

    public string? GetLicenseKey() => Read(LicenseKeyUser);

    public string? GetWhatsAppAccessToken() => Read(WhatsAppAccessTokenUser);

    public string? GetWhatsAppTwoStepPin() => Read(WhatsAppTwoStepPinUser);

    public void SaveTokens(string accessToken, string refreshToken)
    {
        Write(AccessTokenUser, accessToken);
        Write(RefreshTokenUser, refreshToken);
    }

    public void SaveLicenseKey(string licenseKey) => Write(LicenseKeyUser, licenseKey);

    public void SaveWhatsAppAccessToken(string accessToken) => Write(WhatsAppAccessTokenUser, accessToken);

    public void SaveWhatsAppTwoStepPin(string pin) => Write(WhatsAppTwoStepPinUser, pin);

    public void ClearTokens()
    {
        Delete(AccessTokenUser);
        Delete(RefreshTokenUser);
    }

    public void ClearLicenseKey() => Delete(LicenseKeyUser);

    public void ClearWhatsAppAccessToken() => Delete(WhatsAppAccessTokenUser);

    public void ClearWhatsAppTwoStepPin() => Delete(WhatsAppTwoStepPinUser);

    /// <summary>
    /// Each Delete swallows its own failure, so one absent credential does not stop the rest from
    /// being cleared.
    /// </summary>
    public void ClearAll()
    {
        ClearTokens();
        ClearLicenseKey();
        ClearWhatsAppAccessToken();
        ClearWhatsAppTwoStepPin();
    }

    private string? Read(string userName)
    {
        try
        {
            // Retrieve returns the credential without its secret, so RetrievePassword must be
            // called before Password holds the value.
            var credential = new PasswordVault().Retrieve(_resourceName, userName);
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (Exception)
        {
            // No-such-credential throws a not-found exception; treat any failure as "no token".
            return null;
        }
    }

    /// <summary>
    /// The vault does not replace an existing credential, so the old one is removed before the add.
    /// If the add then fails, the secret is gone rather than stale.
    /// </summary>
    private void Write(string userName, string secret)
    {
        var vault = new PasswordVault();
        try
        {
            var existing = vault.Retrieve(_resourceName, userName);
            vault.Remove(existing);
        }
        catch (Exception)
        {
            // First write / already absent — just add.
        }

        // The add sits outside the try block, so a vault failure here reaches the caller instead
        // of being swallowed.
        vault.Add(new PasswordCredential(_resourceName, userName, secret));
    }

    private void Delete(string userName)
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(_resourceName, userName);
            vault.Remove(credential);
        }
        catch (Exception)
        {
            // Already absent — nothing to clear.
        }
    }
}
