using System.Threading;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.Services.WhatsApp;

/// <summary>Persists and tests Meta WhatsApp Cloud API IDs for the CA to send reminders.</summary>
public interface IWhatsAppConnectionService
{
    /// <summary>Returns whether credentials are stored and the last Meta verification succeeded.</summary>
    Task<WhatsAppConnectionStatus> GetStatusAsync(
        bool verifySubscription = false,
        CancellationToken cancellationToken = default);

    /// <summary>Stores Phone Number ID and WhatsApp Business Account ID without testing access.</summary>
    Task SaveIdsAsync(string phoneNumberId, string wabaId, CancellationToken cancellationToken = default);

    /// <summary>Stores the access token in the OS secure store (token is never written to the database).</summary>
    void SaveAccessToken(string accessToken);

    /// <summary>Verifies Phone Number ID + WABA + token against Meta and stores channel settings on success.</summary>
    Task<Shared.Results.Result> TestAndEnableAsync(CancellationToken cancellationToken = default);

    /// <summary>Connects using Meta Embedded Signup (WON-008 / WON-010).</summary>
    Task<Shared.Results.Result<WhatsAppMetaConnectOutcome>> ConnectWithMetaAsync(
        System.Windows.Forms.IWin32Window owner,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the stored connection; after this GetStatusAsync no longer reports credentials as
    /// stored.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
