namespace SELSAREN.Desktop.Configuration;

/// <summary>
/// Settings for the WhatsApp Cloud integration.
/// </summary>
public sealed class WhatsAppApiOptions
{
    public const string SectionName = "WhatsAppApi";

    public bool Enabled { get; set; } = true;
    public string GraphBaseUrl { get; set; } = "https://graph.facebook.com";
    public string ApiVersion { get; set; } = "v21.0";

    /// <summary>
    /// The versioned Graph root every call starts from; slashes are trimmed so settings like "…/"
    /// and "/v1/" still join with exactly one "/".
    /// </summary>
    public string GraphRoot => GraphBaseUrl.TrimEnd('/') + "/" + ApiVersion.Trim('/');
    /// <summary>
    /// PhoneNumberId and WabaId have no default and stay null until configured.
    /// </summary>
    public string? PhoneNumberId { get; set; }
    public string? WabaId { get; set; }

    /// <summary>
    /// Path appended to the platform base URL to build the Embedded Signup URL.
    /// </summary>
    public string EmbeddedSignupPath { get; set; } = "/whatsapp/embedded-signup";
}
