// Stand-in for Microsoft Edge WebView2's browser core (Microsoft.Web.WebView2.Core), which cannot
// run under Mono on Linux; only the members WhatsAppEmbeddedSignupDialog uses. It loads the page
// over HTTP and passes the sign-up result the page embeds to WebMessageReceived (see WebView2.cs).
using System.Net.Security;
using System.Text.RegularExpressions;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private static readonly Regex SignupResult = new(
        "<script[^>]*id=\"signup-result\"[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private readonly WebView2Control _owner;
    private readonly HttpClient _http;

    internal CoreWebView2(WebView2Control owner)
    {
        _owner = owner;
        // Certificate errors go to ServerCertificateErrorDetected, which decides as in WebView2.
        _http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
                errors == SslPolicyErrors.None || AllowCertificate(request.RequestUri),
        });
    }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Declared for the dialog; the stand-in page never opens a window, so it is not raised.</summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;

    /// <summary>Runs on the UI thread that set Source, so handlers may touch the dialog as with WebView2.</summary>
    internal async Task NavigateAsync(Uri uri)
    {
        _owner.ShowStatus("Loading " + uri);
        try
        {
            var html = await _http.GetStringAsync(uri);
            var match = SignupResult.Match(html);
            _owner.ShowStatus(match.Success ? "Loaded " + uri : "Loaded " + uri + " (no sign-up result on the page)");
            if (match.Success)
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(match.Groups[1].Value.Trim()));
        }
        catch (HttpRequestException ex)
        {
            _owner.ShowStatus("Could not load " + uri + ": " + ex.Message);
        }
    }

    private bool AllowCertificate(Uri? uri)
    {
        var args = new CoreWebView2ServerCertificateErrorDetectedEventArgs(uri?.ToString());
        ServerCertificateErrorDetected?.Invoke(this, args);
        return args.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
    }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;

    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

    public string TryGetWebMessageAsString() => _message;
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }

    public CoreWebView2? NewWindow { get; set; }

    public CoreWebView2Deferral GetDeferral() => new();
}

public class CoreWebView2Deferral
{
    public void Complete()
    {
    }
}

public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
{
    internal CoreWebView2ServerCertificateErrorDetectedEventArgs(string? requestUri) => RequestUri = requestUri;

    public string? RequestUri { get; }

    public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
}

public enum CoreWebView2ServerCertificateErrorAction
{
    AlwaysAllow,
    Cancel,
    Default,
}
