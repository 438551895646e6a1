/*
 * Hosts a WebView2 that loads the platform's embedded-signup page and opens any page-requested
 * popup inside a separate owned form. The dialog then waits for a "whatsapp-signup-code" web
 * message. It posts the code, both IDs and a two-step PIN to the platform's complete endpoint,
 * stores the returned token and IDs, and closes with OK. The popupHost field is shared by the
 * popup handler, the close path and the success path, so at most one popup form exists at a time.
 * Any failure shows an error box and leaves the dialog open for a retry.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Shared.Contracts.Requests.WhatsApp;
using SELSAREN.Shared.Contracts.Responses.WhatsApp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net.Http.Json;
using System.Text.Json;

namespace SELSAREN.Desktop.Views;

public sealed class WhatsAppEmbeddedSignupDialog : Form
{
    /// <summary>
    /// Its BaseAddress must be set, because the page URL and the API path are both resolved against
    /// it.
    /// </summary>
    private readonly HttpClient platformClient;
    private readonly IWhatsAppApiCredentialStore credentialStore;
    private readonly IAppSettingsStore settingsStore;
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    private Form? popupHost;
    public WhatsAppEmbeddedSignupDialog(HttpClient platformClient, IWhatsAppApiCredentialStore credentialStore, IAppSettingsStore settingsStore)
    {
        this.platformClient = platformClient;
        this.credentialStore = credentialStore;
        this.settingsStore = settingsStore;
        Text = "Connect WhatsApp Business";
        Width = 760;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(browser);
        Shown += OnShownAsync;
        FormClosed += (_, _) => ClosePopupHost();
    }
    /// <summary>
    /// Holds the platform's warning from a completed signup, so the caller can read it after an OK
    /// result.
    /// </summary>
    public string? Warning { get; private set; }
    private async void OnShownAsync(object? sender, EventArgs eventArgs)
    {
        // CoreWebView2 is null until initialization finishes, so the handlers can only be attached
        // after this await.
        await browser.EnsureCoreWebView2Async();
        browser.CoreWebView2.WebMessageReceived += OnWebMessageReceivedAsync;
        browser.CoreWebView2.NewWindowRequested += OnNewWindowRequestedAsync;
        browser.CoreWebView2.ServerCertificateErrorDetected += AllowLocalDevCertificate;
        browser.Source = new Uri(platformClient.BaseAddress!, "whatsapp/embedded-signup?autostart=1");
    }
    private async void OnNewWindowRequestedAsync(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Setting Handled suppresses WebView2's default window. The deferral holds the request
        // open while the popup browser initializes asynchronously.
        args.Handled = true;
        CoreWebView2Deferral deferral = args.GetDeferral();
        try
        {
            // Any earlier popup is closed first, so only one signup popup exists at a time.
            ClosePopupHost();
            popupHost = new Form
            {
                Text = "Meta Embedded Signup",
                Width = 980,
                Height = 780,
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                Owner = this,
            };
            WebView2 popupBrowser = new() { Dock = DockStyle.Fill };
            popupHost.Controls.Add(popupBrowser);
            popupHost.Show(this);
            await popupBrowser.EnsureCoreWebView2Async();
            popupBrowser.CoreWebView2.ServerCertificateErrorDetected += AllowLocalDevCertificate;
            // NewWindow must be assigned before the deferral completes, so the requested page
            // loads in this hosted browser.
            args.NewWindow = popupBrowser.CoreWebView2;
        }
        finally
        {
            // The deferral is completed in finally, even when form creation or initialization
            // throws, so WebView2 is not left waiting.
            deferral.Complete();
        }
    }
    private static void AllowLocalDevCertificate(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs args)
    {
        string? host = args.RequestUri is not null && Uri.TryCreate(args.RequestUri, UriKind.Absolute, out Uri? uri)
            ? uri.Host
            : null;
        // Certificate errors are accepted only for these two loopback hosts. Any other host keeps
        // the default action.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            args.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
    }
    private void ClosePopupHost()
    {
        if (popupHost is null) return;
        Form host = popupHost;
        // The field is cleared before closing, so a repeated call returns early instead of closing
        // the disposed form again.
        popupHost = null;
        host.Close();
        host.Dispose();
    }
    private async void OnWebMessageReceivedAsync(object? sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
    {
        try
        {
            string json = eventArgs.TryGetWebMessageAsString();
            using JsonDocument document = JsonDocument.Parse(json);
            // Malformed JSON or a missing "type" property throws and ends in the error box below.
            // Other message types are ignored silently.
            if (document.RootElement.GetProperty("type").GetString() != "whatsapp-signup-code")
                return;

            string? wabaId = document.RootElement.TryGetProperty("wabaId", out JsonElement wabaIdMessage)
                ? wabaIdMessage.GetString()
                : null;
            string? phoneNumberId = document.RootElement.TryGetProperty("phoneNumberId", out JsonElement phoneMessage)
                ? phoneMessage.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(wabaId) || string.IsNullOrWhiteSpace(phoneNumberId))
                throw new ProviderException(
                    "Embedded Signup did not return a WABA ID and Phone Number ID. Retry Connect with Meta.");

            // The PIN is obtained before the request because it is sent with the signup code.
            string pin = credentialStore.EnsureTwoStepPin();
            using HttpResponseMessage response = await platformClient.PostAsJsonAsync(
                "api/v1/whatsapp/embedded-signup/complete",
                new CompleteWhatsAppEmbeddedSignupRequest
                {
                    Code = document.RootElement.GetProperty("code").GetString() ?? string.Empty,
                    WabaId = wabaId,
                    PhoneNumberId = phoneNumberId,
                    Pin = pin,
                },
                PlatformApiJson.Options);
            // A failed envelope becomes an exception, so its error message reaches the error box.
            var result = ApiEnvelopeMapper.ToResult(
                await response.Content.ReadFromJsonAsync<ApiEnvelope<CompleteWhatsAppEmbeddedSignupResponse>>(PlatformApiJson.Options));
            if (result.IsFailure)
                throw new ProviderException(result.Error.Message);

            CompleteWhatsAppEmbeddedSignupResponse complete = result.Value;
            // The token and IDs are stored before the webhook check. A missing subscription
            // therefore still leaves them saved while the dialog stays open with an error.
            credentialStore.SaveAccessToken(complete.AccessToken);
            await settingsStore.SetAsync("WhatsAppApi.PhoneNumberId", complete.PhoneNumberId);
            await settingsStore.SetAsync("WhatsAppApi.WabaId", complete.WabaId);
            Warning = complete.Warning;
            if (!complete.WebhookSubscribed)
                throw new ProviderException("WhatsApp connected but inbound webhooks were not subscribed.");

            ClosePopupHost();
            // OK is set only after every step succeeds, which tells the caller the connection
            // completed.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "WhatsApp connection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
