// Stand-in for Microsoft Edge WebView2 (the Microsoft.Web.WebView2 WinForms control), a browser
// engine that cannot run under Mono on Linux. It carries only the members the desktop's
// WhatsAppEmbeddedSignupDialog uses. Setting Source fetches the page over HTTP and, instead of
// running its script, hands the sign-up result the page embeds in
// <script type="application/json" id="signup-result"> to WebMessageReceived, as the page's own
// window.chrome.webview.postMessage would; so the dialog's own code runs unchanged.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>Shows the page address and load state as text where the real control renders the page.</summary>
public class WebView2 : Control
{
    private Uri? _source;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value is not null)
                _ = (CoreWebView2 ??= new CoreWebView2(this)).NavigateAsync(value);
        }
    }

    public Task EnsureCoreWebView2Async()
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    internal void ShowStatus(string text)
    {
        Text = text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
    }
}
