/*
 * Enables inbound WhatsApp message delivery through the Graph API by subscribing the app to the
 * business account (WABA) and then registering the phone number with a two-step PIN. It can also
 * check whether that subscription exists and remove it. The access token and PIN come from the
 * credential store, and the IDs come from the settings store. Every request uses the same named
 * HttpClient and a base URL built from options, and every response is read through
 * MetaGraphResponse.ReadAsync. The check and unsubscribe paths catch network exceptions and only
 * log them, while the enable path lets them reach its caller.
 */
using System.Net;
using System.Net.Http.Json;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Shared.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Registers the inbound webhook stack (WABA subscribe + phone register).
/// </summary>
public sealed class WhatsAppInboundSetupService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IWhatsAppApiCredentialStore _credentialStore;
    /// <summary>
    /// Holds the WABA ID and phone number ID under the "WhatsAppApi.*" keys.
    /// </summary>
    private readonly IAppSettingsStore _settingsStore;
    /// <summary>
    /// Supplies the Graph base URL, the API version and a fallback phone number ID.
    /// </summary>
    private readonly IOptions<WhatsAppApiOptions> _options;
    private readonly ILogger<WhatsAppInboundSetupService> _logger;

    public WhatsAppInboundSetupService(
        IHttpClientFactory httpClientFactory,
        IWhatsAppApiCredentialStore credentialStore,
        IAppSettingsStore settingsStore,
        IOptions<WhatsAppApiOptions> options,
        ILogger<WhatsAppInboundSetupService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _credentialStore = credentialStore;
        _settingsStore = settingsStore;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Subscribes first and returns that failure unchanged, so the phone is registered only after
    /// the subscription succeeds. If any of the three values is missing, it returns a validation
    /// failure without sending any request.
    /// </summary>
    public async Task<Result> EnableInboundAsync(CancellationToken cancellationToken = default)
    {
        var token = _credentialStore.GetAccessToken();
        var wabaId = await _settingsStore.GetAsync("WhatsAppApi.WabaId", cancellationToken);
        // Only a null stored value falls back to options. An empty stored string does not fall
        // back and is rejected by the check below.
        var phoneNumberId = await _settingsStore.GetAsync("WhatsAppApi.PhoneNumberId", cancellationToken)
                            ?? _options.Value.PhoneNumberId;

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(wabaId) || string.IsNullOrWhiteSpace(phoneNumberId))
        {
            return Result.Failure(new Error(
                "whatsapp_not_configured",
                "WhatsApp access token, WABA ID, and Phone Number ID are required.",
                ErrorType.Validation));
        }

        var subscribe = await SubscribeWabaAsync(wabaId, token, cancellationToken);

        if (subscribe.IsFailure)
        {
            return subscribe;
        }

        // The PIN is fetched only once the subscription has succeeded, and it is sent in the
        // register request body.
        var pin = _credentialStore.EnsureTwoStepPin();
        return await RegisterPhoneAsync(phoneNumberId, token, pin, cancellationToken);
    }

    /// <summary>
    /// Returns true only when the response's "data" is a non-empty array. Missing configuration, a
    /// Graph error and a network failure all return false, so false does not tell "not subscribed"
    /// apart from "could not check".
    /// </summary>
    public async Task<bool> IsWabaSubscribedAsync(CancellationToken cancellationToken = default)
    {
        var token = _credentialStore.GetAccessToken();
        var wabaId = await _settingsStore.GetAsync("WhatsAppApi.WabaId", cancellationToken);

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(wabaId))
        {
            return false;
        }

        try
        {
            var client = GraphClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, GraphRoot() + "/" + wabaId + "/subscribed_apps");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await client.SendAsync(request, cancellationToken);
            var (body, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);

            if (error.IsFailure)
            {
                MetaGraphResponse.LogFailure(_logger, "List subscribed apps", error);
                return false;
            }

            using var document = System.Text.Json.JsonDocument.Parse(body);

            // For example, {"data":[{...}]} gives true, while {"data":[]} or a body with no "data"
            // property gives false.
            if (document.RootElement.TryGetProperty("data", out var data) &&
                data.ValueKind == System.Text.Json.JsonValueKind.Array &&
                data.GetArrayLength() > 0)
            {
                return true;
            }

            return false;
        }
        catch (Exception ex) when (IsTransientNetworkFailure(ex))
        {
            _logger.LogWarning(ex, "Could not check WABA subscription (network unavailable).");
            return false;
        }
    }

    /// <summary>
    /// Best-effort removal that returns nothing. It does nothing when the token or WABA ID is
    /// missing, only logs a Graph error, and only warns on a network failure.
    /// </summary>
    public async Task UnsubscribeWabaAsync(CancellationToken cancellationToken = default)
    {
        var token = _credentialStore.GetAccessToken();
        var wabaId = await _settingsStore.GetAsync("WhatsAppApi.WabaId", cancellationToken);

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(wabaId))
        {
            return;
        }

        try
        {
            var client = GraphClient();
            using var request = new HttpRequestMessage(HttpMethod.Delete, GraphRoot() + "/" + wabaId + "/subscribed_apps");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await client.SendAsync(request, cancellationToken);
            var (_, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);

            if (error.IsFailure)
            {
                MetaGraphResponse.LogFailure(_logger, "Unsubscribe WABA", error);
            }
        }
        catch (Exception ex) when (IsTransientNetworkFailure(ex))
        {
            _logger.LogWarning(ex, "Could not unsubscribe WABA (network unavailable).");
        }
    }

    /// <summary>
    /// POST with no body. A Graph error becomes "whatsapp_graph_failed" carrying Graph's user
    /// message, and network exceptions are not caught here.
    /// </summary>
    private async Task<Result> SubscribeWabaAsync(string wabaId, string token, CancellationToken cancellationToken)
    {
        var client = GraphClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, GraphRoot() + "/" + wabaId + "/subscribed_apps");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        using var response = await client.SendAsync(request, cancellationToken);
        var (_, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);

        if (!error.IsFailure)
        {
            return Result.Success();
        }

        MetaGraphResponse.LogFailure(_logger, "Subscribe WABA", error);
        return Result.Failure(new Error(
            "whatsapp_graph_failed",
            error.UserMessage,
            ErrorType.System));
    }

    private async Task<Result> RegisterPhoneAsync(string phoneNumberId, string token, string pin, CancellationToken cancellationToken)
    {
        var client = GraphClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, GraphRoot() + "/" + phoneNumberId + "/register");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Serialises to {"messaging_product":"whatsapp","pin":<pin>}.
        request.Content = JsonContent.Create(new { messaging_product = "whatsapp", pin });

        using var response = await client.SendAsync(request, cancellationToken);
        var (_, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);

        // Graph error code 133012 is treated the same as no error.
        if (!error.IsFailure || error.Code == 133012)
        {
            return Result.Success();
        }

        MetaGraphResponse.LogFailure(_logger, "Register phone", error);
        // Error code 133005 gets its own error code, so callers can tell a PIN mismatch apart from
        // other Graph failures.
        var errorCode = error.Code == 133005
            ? "whatsapp_pin_mismatch"
            : "whatsapp_graph_failed";

        return Result.Failure(new Error(errorCode, error.UserMessage, ErrorType.System));
    }

    private HttpClient GraphClient() => _httpClientFactory.CreateClient("WhatsApp.Graph");

    /// <summary>
    /// Trims slashes so exactly one separator remains. For example, base "a/" with version "/b/"
    /// gives "a/b", and callers then append "/{id}/...".
    /// </summary>
    private string GraphRoot()
    {
        var options = _options.Value;
        return options.GraphBaseUrl.TrimEnd('/') + "/" + options.ApiVersion.Trim('/');
    }

    private static bool IsTransientNetworkFailure(Exception exception)
    {
        return exception is HttpRequestException or TaskCanceledException or IOException or System.Net.Sockets.SocketException;
    }
}
