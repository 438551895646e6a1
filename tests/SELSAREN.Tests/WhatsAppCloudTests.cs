using System.Net;
using System.Text;
using System.Text.Json;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.Providers;
using SELSAREN.Desktop.Services.Documents;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Contracts.WhatsApp;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace SELSAREN.Tests;

/// <summary>
/// The rules the WhatsApp Cloud API jobs rest on: Graph error reading, placeholder mapping, the
/// template send, inbound keywords and where inbound documents are filed.
/// </summary>
public sealed class WhatsAppCloudTests
{
    [Fact]
    public void Graph_error_prefers_the_user_message_and_spots_a_duplicate_template()
    {
        var duplicate = MetaGraphError.Parse(400,
            """{"error":{"message":"Invalid parameter","type":"OAuthException","code":100,"error_subcode":2388023,"error_user_msg":"There is already en content.","fbtrace_id":"T1"}}""");
        var plain = MetaGraphError.Parse(502, "<html>Bad gateway</html>");

        Assert.Equal((true, 100, 2388023, "There is already en content.", true),
            (duplicate.IsFailure, duplicate.Code, duplicate.Subcode, duplicate.UserMessage, duplicate.IsTemplateNameConflict));
        Assert.Equal("WhatsApp Graph API returned HTTP 502.", plain.UserMessage);
        Assert.False(MetaGraphError.Parse(200, """{"success":true}""").IsFailure);
    }

    [Fact]
    public void Placeholders_become_positional_and_metadata_keeps_names_and_values_aligned()
    {
        var (body, names) = MetaTemplatePlaceholderMapper.ToMetaBody("Hi {{Name}}, {{ Ref }} for {{Name}} on {{Due Date}}");
        var metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
            " ca_gst_documents ", WhatsAppApprovalStatus.Approved, null, names,
            new Dictionary<string, object> { ["name"] = "Asha" });

        Assert.Equal("Hi {{1}}, {{2}} for {{1}} on {{Due Date}}", body);
        Assert.Equal(["Name", "Ref"], names);
        Assert.Equal(("true", "Approved", "en", "ca_gst_documents"),
            (metadata["RequireApprovedTemplate"], metadata["WhatsAppApprovalStatus"], metadata["MetaLanguage"], metadata["MetaTemplateName"]));
        Assert.Equal("""["Asha",""]""", metadata["TemplateParametersJson"]);
        var missing = Assert.Throws<InvalidOperationException>(() => MetaTemplatePlaceholderMapper.EnsureCloudApiSendReady(metadata));
        Assert.Equal(MetaTemplatePlaceholderMapper.MissingParameterMessage("Ref"), missing.Message);
    }

    [Fact]
    public void Submitted_keyword_must_be_the_whole_reply()
    {
        var keywords = WhatsAppInboundKeywords.ParseSubmittedKeywords("done; Submitted\nok, DONE");

        Assert.Equal(["done", "Submitted", "ok"], keywords);
        Assert.True(WhatsAppInboundKeywords.IsSubmittedKeyword("  submitted ", keywords));
        Assert.False(WhatsAppInboundKeywords.IsSubmittedKeyword("done thanks", keywords));
        Assert.Equal(WhatsAppInboundKeywords.DefaultSubmittedKeywords, WhatsAppInboundKeywords.ParseSubmittedKeywords(" ;, "));
    }

    [Fact]
    public void Inbound_document_goes_to_month_then_client_folder_without_path_tricks()
    {
        var root = Path.Combine(Path.GetTempPath(), "docs");

        var path = DocumentPathBuilder.Build(root, "  Sharma:  & Co/ ", new DateTime(2024, 3, 5), "../../GST (Mar).pdf");

        Assert.Equal(Path.Combine(root, "03_2024", "Sharma Co", "GST Mar.pdf"), path);
        Assert.Equal(Path.Combine(root, "03_2024", "Unknown client", "document"), DocumentPathBuilder.Build(root, "**", new DateTime(2024, 3, 5), "/"));
    }

    [Fact]
    public async Task Template_send_to_a_group_posts_the_cloud_api_body_and_graph_errors_become_provider_exceptions()
    {
        var requests = new List<(HttpRequestMessage Request, string Body)>();
        var replies = new Queue<HttpResponseMessage>([
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"messages":[{"id":"wamid.1"}]}""") },
            new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("""{"error":{"message":"(#132001) Template name does not exist in the translation","code":132001}}""") },
        ]);
        var settings = new MemorySettings { [AppSettingsStore.WhatsAppPhoneNumberIdKey] = "200000000000001" };
        var provider = new WhatsAppApiProvider(
            new HttpClient(new RecordingHandler(requests, replies)),
            new MemoryCredentials("stub-graph-token"),
            settings,
            Options.Create(new WhatsAppApiOptions { GraphBaseUrl = "http://localhost:5299/graph/", PhoneNumberId = "ignored" }),
            NullLogger<WhatsAppApiProvider>.Instance);
        var metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
            "ca_gst_documents", WhatsAppApprovalStatus.Approved, "en", ["ClientName", "Period"],
            new Dictionary<string, object> { ["ClientName"] = "Asha", ["Period"] = "03_2024" });
        metadata["RecipientType"] = "group";
        var message = new OutboundMessage { Recipient = "group:500000000000001", Body = "rendered", ProviderName = "WhatsAppApi", Metadata = metadata };

        await provider.SendAsync(message);
        var failure = await Assert.ThrowsAsync<ProviderException>(() => provider.SendAsync(message));

        var (request, body) = requests[0];
        Assert.Equal("http://localhost:5299/graph/v21.0/200000000000001/messages", request.RequestUri!.ToString());
        Assert.Equal("Bearer stub-graph-token", request.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        var template = root.GetProperty("template");
        Assert.Equal(("whatsapp", "group", "500000000000001", "template", "ca_gst_documents", "en"),
            (root.GetProperty("messaging_product").GetString(), root.GetProperty("recipient_type").GetString(), root.GetProperty("to").GetString(),
             root.GetProperty("type").GetString(), template.GetProperty("name").GetString(), template.GetProperty("language").GetProperty("code").GetString()));
        var component = Assert.Single(template.GetProperty("components").EnumerateArray());
        Assert.Equal("body", component.GetProperty("type").GetString());
        Assert.Equal(["Asha", "03_2024"], component.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("text").GetString()));
        Assert.Contains("132001", failure.Message);
    }

    private sealed class RecordingHandler(List<(HttpRequestMessage, string)> requests, Queue<HttpResponseMessage> replies) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            requests.Add((request, await request.Content!.ReadAsStringAsync()));
            return replies.Dequeue();
        }
    }

    private sealed class MemorySettings : Dictionary<string, string?>, IAppSettingsStore
    {
        public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
            Task.FromResult(TryGetValue(key, out var value) ? value : null);

        public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
        {
            this[key] = value;
            return Task.CompletedTask;
        }
    }

    private sealed class MemoryCredentials(string? token) : IWhatsAppApiCredentialStore
    {
        public string? GetAccessToken() => token;
        public void SaveAccessToken(string accessToken) => token = accessToken;
        public void ClearAccessToken() => token = null;
        public string? GetTwoStepPin() => "123456";
        public string EnsureTwoStepPin() => "123456";
        public void SaveTwoStepPin(string pin) { }
        public void ClearTwoStepPin() { }
    }
}
