using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Results;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace SELSAREN.Desktop.Services.WhatsApp;

/// <summary>
/// The one place that stores the Cloud API connection: the token goes to the OS secure store, the
/// ids to AppSettings, and Meta is only contacted by the test, the connect dialog and disconnect.
/// </summary>
public sealed class WhatsAppConnectionService : IWhatsAppConnectionService
{
    private readonly IWhatsAppApiCredentialStore _credentialStore;
    private readonly IAppSettingsStore _settingsStore;
    private readonly WhatsAppInboundSetupService _inboundSetup;
    private readonly IOptions<WhatsAppApiOptions> _options;
    private readonly IServiceProvider _serviceProvider;

    public WhatsAppConnectionService(
        IWhatsAppApiCredentialStore credentialStore,
        IAppSettingsStore settingsStore,
        WhatsAppInboundSetupService inboundSetup,
        IOptions<WhatsAppApiOptions> options,
        IServiceProvider serviceProvider)
    {
        _credentialStore = credentialStore;
        _settingsStore = settingsStore;
        _inboundSetup = inboundSetup;
        _options = options;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Ids fall back to appsettings like every Graph caller, so the status shows what sends will use.</summary>
    public async Task<WhatsAppConnectionStatus> GetStatusAsync(bool verifySubscription = false, CancellationToken cancellationToken = default) => new()
    {
        HasAccessToken = !string.IsNullOrWhiteSpace(_credentialStore.GetAccessToken()),
        PhoneNumberId = await _settingsStore.GetAsync(AppSettingsStore.WhatsAppPhoneNumberIdKey, cancellationToken) ?? _options.Value.PhoneNumberId,
        WabaId = await _settingsStore.GetAsync(AppSettingsStore.WhatsAppWabaIdKey, cancellationToken) ?? _options.Value.WabaId,
        IsWabaSubscribed = verifySubscription && await _inboundSetup.IsWabaSubscribedAsync(cancellationToken),
    };

    /// <summary>A blank id is stored as null so the appsettings fallback applies again.</summary>
    public async Task SaveIdsAsync(string phoneNumberId, string wabaId, CancellationToken cancellationToken = default)
    {
        await _settingsStore.SetAsync(AppSettingsStore.WhatsAppPhoneNumberIdKey, NullIfBlank(phoneNumberId), cancellationToken);
        await _settingsStore.SetAsync(AppSettingsStore.WhatsAppWabaIdKey, NullIfBlank(wabaId), cancellationToken);
    }

    /// <summary>
    /// The screens clear the token field after each save, so a blank token means "keep the stored
    /// one" rather than "erase it"; DisconnectAsync is the way to remove it.
    /// </summary>
    public void SaveAccessToken(string accessToken)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
            _credentialStore.SaveAccessToken(accessToken.Trim());
    }

    /// <summary>Subscribing the WABA and registering the number both prove the ids and token against Meta.</summary>
    public Task<Result> TestAndEnableAsync(CancellationToken cancellationToken = default) =>
        _inboundSetup.EnableInboundAsync(cancellationToken);

    /// <summary>
    /// The dialog stores the token and ids itself; closing it without finishing is not an error,
    /// only Connected = false.
    /// </summary>
    public Task<Result<WhatsAppMetaConnectOutcome>> ConnectWithMetaAsync(IWin32Window owner, CancellationToken cancellationToken = default)
    {
        using var dialog = _serviceProvider.GetRequiredService<WhatsAppEmbeddedSignupDialog>();
        var connected = dialog.ShowDialog(owner) == DialogResult.OK;
        return Task.FromResult(Result.Success(new WhatsAppMetaConnectOutcome { Connected = connected, Warning = dialog.Warning }));
    }

    /// <summary>
    /// Unsubscribes while the token is still there, then forgets token and ids. The two-step PIN is
    /// kept: the number stays registered with it on Meta and a new PIN would not match.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _inboundSetup.UnsubscribeWabaAsync(cancellationToken);
        _credentialStore.ClearAccessToken();
        await SaveIdsAsync(string.Empty, string.Empty, cancellationToken);
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}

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
