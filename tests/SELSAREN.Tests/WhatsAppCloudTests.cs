/*
 * Checks four helpers used by the WhatsApp Cloud API jobs by calling each with fixed input and
 * comparing exact results. They cover reading a Graph error from an HTTP status and body, turning
 * named placeholders into numbered ones with aligned send metadata, parsing and matching inbound
 * "submitted" keywords, and building the folder path for an inbound document. The tests share no
 * state and can run in any order.
 */
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Documents;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Contracts.WhatsApp;

namespace SELSAREN.Tests;

/// <summary>
/// The rules the WhatsApp Cloud API jobs rest on: Graph error reading, placeholder mapping,
/// inbound keywords and where inbound documents are filed.
/// </summary>
public sealed class WhatsAppCloudTests
{
    [Fact]
    public void Graph_error_prefers_the_user_message_and_spots_a_duplicate_template()
    {
        // Code 100 with subcode 2388023 is the pair this test expects to be flagged as a template
        // name conflict, and the user message comes from error_user_msg rather than the generic
        // message field.
        var duplicate = MetaGraphError.Parse(400,
            """{"error":{"message":"Invalid parameter","type":"OAuthException","code":100,"error_subcode":2388023,"error_user_msg":"There is already en content.","fbtrace_id":"T1"}}""");
        // A body that is not JSON still parses, so the caller always gets a failure it can show.
        var plain = MetaGraphError.Parse(502, "<html>Bad gateway</html>");

        Assert.Equal((true, 100, 2388023, "There is already en content.", true),
            (duplicate.IsFailure, duplicate.Code, duplicate.Subcode, duplicate.UserMessage, duplicate.IsTemplateNameConflict));
        // With no JSON to read, the message falls back to naming the HTTP status.
        Assert.Equal("WhatsApp Graph API returned HTTP 502.", plain.UserMessage);
        // A 200 response with a success body must not count as a failure.
        Assert.False(MetaGraphError.Parse(200, """{"success":true}""").IsFailure);
    }

    [Fact]
    public void Placeholders_become_positional_and_metadata_keeps_names_and_values_aligned()
    {
        // A repeated name reuses its first number, so Name is 1 both times, and spaces inside the
        // braces are trimmed, so "{{ Ref }}" becomes Ref; names keeps the order of first
        // appearance, so index plus one is the Meta position.
        var (body, names) = MetaTemplatePlaceholderMapper.ToMetaBody("Hi {{Name}}, {{ Ref }} for {{Name}} on {{Due Date}}");
        // The template name is passed padded and is expected back trimmed; the value key "name" is
        // lowercase yet fills "Name", and a null language is expected to become "en".
        var metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
            " ca_gst_documents ", WhatsAppApprovalStatus.Approved, null, names,
            new Dictionary<string, object> { ["name"] = "Asha" });

        Assert.Equal("Hi {{1}}, {{2}} for {{1}} on {{3}}", body);
        Assert.Equal(["Name", "Ref", "Due Date"], names);
        Assert.Equal(("true", "Approved", "en", "ca_gst_documents"),
            (metadata["RequireApprovedTemplate"], metadata["WhatsAppApprovalStatus"], metadata["MetaLanguage"], metadata["MetaTemplateName"]));
        // Values follow the order of names, and names with no value become empty strings: Asha,
        // "", "".
        Assert.Equal("""["Asha","",""]""", metadata["TemplateParametersJson"]);
        // Empty parameters make the metadata unready, and the error names the first missing one,
        // Ref, not Due Date.
        var missing = Assert.Throws<InvalidOperationException>(() => MetaTemplatePlaceholderMapper.EnsureCloudApiSendReady(metadata));
        Assert.Equal(MetaTemplatePlaceholderMapper.MissingParameterMessage("Ref"), missing.Message);
    }

    [Fact]
    public void Submitted_keyword_must_be_the_whole_reply()
    {
        // Semicolons, commas and newlines all split; "DONE" is dropped as a case-insensitive
        // repeat of "done", keeping the first spelling and order.
        var keywords = WhatsAppInboundKeywords.ParseSubmittedKeywords("done; Submitted\nok, DONE");

        Assert.Equal(["done", "Submitted", "ok"], keywords);
        // Matching trims the reply and ignores case.
        Assert.True(WhatsAppInboundKeywords.IsSubmittedKeyword("  submitted ", keywords));
        // A keyword inside a longer reply does not count.
        Assert.False(WhatsAppInboundKeywords.IsSubmittedKeyword("done thanks", keywords));
        // Input holding only separators and spaces falls back to the default list.
        Assert.Equal(WhatsAppInboundKeywords.DefaultSubmittedKeywords, WhatsAppInboundKeywords.ParseSubmittedKeywords(" ;, "));
    }

    [Fact]
    public void Inbound_document_goes_to_month_then_client_folder_without_path_tricks()
    {
        var root = Path.Combine(Path.GetTempPath(), "docs");

        // The colon, ampersand and slash are stripped from the client name and its spaces
        // collapsed; "../../" and the parentheses are stripped from the file name, so nothing can
        // climb out of root.
        var path = DocumentPathBuilder.Build(root, "  Sharma:  & Co/ ", new DateTime(2024, 3, 5), "../../GST (Mar).pdf");

        Assert.Equal(Path.Combine(root, "03_2024", "Sharma Co", "GST Mar.pdf"), path);
        // A client name with nothing usable becomes "Unknown client", and a file name with nothing
        // usable becomes "document".
        Assert.Equal(Path.Combine(root, "03_2024", "Unknown client", "document"), DocumentPathBuilder.Build(root, "**", new DateTime(2024, 3, 5), "/"));
    }
}
