// Stand-in for Meta's WhatsApp Graph (Cloud) API, used only to run and test the desktop program
// here. Only the calls the desktop makes are served, in Graph's wire shapes and error format.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace FlowDesk.Stubs.PlatformApi;

/// <summary>
/// The Graph half, under /graph/{version}. Errors use Graph's own envelope and codes (190 bad
/// token, 100 bad parameter or unknown object, 132001 unknown template) so the desktop's error
/// handling meets the same shapes as with Meta.
/// </summary>
public static partial class GraphEndpoints
{
    private static readonly JsonSerializerOptions GraphJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private static readonly string[] Categories = ["UTILITY", "MARKETING", "AUTHENTICATION"];

    public static void MapGraph(this WebApplication app, StubState state)
    {
        var graph = app.MapGroup("/graph/{version}").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var version = http.Request.RouteValues["version"]?.ToString() ?? string.Empty;
            if (!VersionRegex().IsMatch(version))
                return Error(400, 2500, $"Unknown path components: /{version}");
            if (FindAccount(state, http) is not { } account)
                return InvalidToken();
            http.Items[nameof(GraphAccount)] = account;
            return await next(context);
        });

        MapAccountEdges(graph, state);
        MapTemplates(graph, state);
        MapMessaging(app, graph, state);
    }

    private static void MapAccountEdges(RouteGroupBuilder graph, StubState state)
    {
        // Unlike Meta, which lists the apps actually subscribed to the WABA, this always names the
        // same fixed app and id while subscribed.
        graph.MapGet("/{wabaId}/subscribed_apps", (HttpContext http, string wabaId) => WithWaba(http, state, wabaId, account =>
            Json(new { data = account.Subscribed ? new object[] { new { whatsapp_business_api_data = new { name = "FlowDesk", id = "900000000000001" } } } : [] })));
        graph.MapPost("/{wabaId}/subscribed_apps", (HttpContext http, string wabaId) => WithWaba(http, state, wabaId, account =>
        {
            account.Subscribed = true;
            return Json(new { success = true });
        }));
        graph.MapDelete("/{wabaId}/subscribed_apps", (HttpContext http, string wabaId) => WithWaba(http, state, wabaId, account =>
        {
            account.Subscribed = false;
            return Json(new { success = true });
        }));

        graph.MapPost("/{phoneNumberId}/register", async (HttpContext http, string phoneNumberId) =>
        {
            var body = await ReadBody(http.Request);
            return WithPhone(http, state, phoneNumberId, account =>
            {
                var pin = Str(body, "pin");
                if (!Same(Str(body, "messaging_product"), "whatsapp"))
                    return Error(400, 100, "(#100) The parameter messaging_product is required.");
                if (pin is not { Length: 6 } || !pin.All(char.IsAsciiDigit))
                    return Error(400, 100, "(#100) Param pin must be 6 characters long.");
                // A number keeps the two-step PIN it was first registered with, as on Meta.
                if (account.Pin is not null && account.Pin != pin)
                    return Error(400, 133005, "Two step verification PIN Mismatch");
                account.Pin = pin;
                account.Registered = true;
                return Json(new { success = true });
            });
        });

        graph.MapGet("/{id}", (HttpContext http, string id, string? fields) => state.Locked(() =>
        {
            var account = Caller(http);
            if (state.Media.TryGetValue(id, out var media))
            {
                // Unlike Meta's media URLs, which expire, this one keeps working as long as the
                // media id stays in state.Media.
                return Json(new
                {
                    messaging_product = "whatsapp",
                    url = $"{http.Request.Scheme}://{http.Request.Host}/graph/media-download/{id}",
                    mime_type = media.MimeType,
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(media.Bytes)),
                    file_size = media.Bytes.Length,
                    id
                });
            }

            if (state.Data.Graph.Templates.Find(t => t.Id == id && t.WabaId == account.WabaId) is { } template)
                return Results.Json(TemplateJson(Read(template), fields), GraphJson);
            // quality_rating is fixed at GREEN here, where Meta reports the number's current
            // rating.
            return id == account.WabaId ? Json(new { id, name = account.VerifiedName })
                : id == account.PhoneNumberId ? Json(new { id, display_phone_number = account.DisplayPhoneNumber, verified_name = account.VerifiedName, quality_rating = "GREEN" })
                : NoObject(http, id);
        }));
    }

    private static void MapTemplates(RouteGroupBuilder graph, StubState state)
    {
        graph.MapGet("/{wabaId}/message_templates", (HttpContext http, string wabaId, string? name, string? fields) => WithWaba(http, state, wabaId, _ =>
            Results.Json(new
            {
                data = state.Data.Graph.Templates
                    .Where(t => t.WabaId == wabaId && (string.IsNullOrEmpty(name) || Same(t.Name, name)))
                    .Select(t => TemplateJson(Read(t), fields))
                    .ToList()
            }, GraphJson)));

        graph.MapPost("/{wabaId}/message_templates", async (HttpContext http, string wabaId) =>
        {
            var body = await ReadBody(http.Request);
            return WithWaba(http, state, wabaId, _ =>
            {
                var name = Str(body, "name");
                var language = LanguageOf(body?["language"]);
                var category = (Str(body, "category") ?? string.Empty).ToUpperInvariant();
                var components = body?["components"] as JsonArray;
                if (name is null || !TemplateNameRegex().IsMatch(name))
                    return Error(400, 100, "Invalid parameter", userTitle: "Invalid template name",
                        userMessage: "Template names can only contain lowercase letters, numbers and underscores.");
                if (string.IsNullOrWhiteSpace(language))
                    return Error(400, 100, "(#100) The parameter language is required.");
                if (!Categories.Contains(category))
                    return Error(400, 100, "(#100) Param category must be one of {UTILITY, MARKETING, AUTHENTICATION}");
                if (BodyText(components) is null)
                    return Error(400, 100, "(#100) A BODY component with text is required.");
                if (state.Data.Graph.Templates.Exists(t => t.WabaId == wabaId && t.Name == name && SameLanguage(t.Language, language)))
                    return Error(400, 100, "Message template already exists", 2388023, userTitle: "Message template already exists",
                        userMessage: $"There is already {language} content for this template. Create a new template and try again.");
                var template = new GraphTemplate
                {
                    Id = state.NextNumericId('3'), WabaId = wabaId, Name = name, Language = language!, Category = category,
                    Status = "PENDING", Components = (JsonArray)components!.DeepClone()
                };
                state.Data.Graph.Templates.Add(template);
                return Json(new { id = template.Id, status = template.Status, category = template.Category });
            });
        });

        graph.MapDelete("/{wabaId}/message_templates", (HttpContext http, string wabaId, string? name, [FromQuery(Name = "hsm_id")] string? hsmId) =>
            WithWaba(http, state, wabaId, _ =>
            {
                var removed = string.IsNullOrWhiteSpace(name) ? 0 : state.Data.Graph.Templates.RemoveAll(t =>
                    t.WabaId == wabaId && Same(t.Name, name) && (string.IsNullOrEmpty(hsmId) || t.Id == hsmId));
                return removed > 0 ? Json(new { success = true }) : Error(400, 100, $"(#100) Message template \"{name}\" was not found.");
            }));

        // Editing sends only category and components; the edited template goes back to review.
        graph.MapPost("/{id}", async (HttpContext http, string id) =>
        {
            var body = await ReadBody(http.Request);
            return state.Locked(() =>
            {
                var template = state.Data.Graph.Templates.Find(t => t.Id == id && t.WabaId == Caller(http).WabaId);
                if (template is null)
                    return NoObject(http, id);
                var category = Str(body, "category")?.ToUpperInvariant();
                if ((body?["components"] is JsonArray components && BodyText(components) is null) || (category is not null && !Categories.Contains(category)))
                    return Error(400, 100, "Invalid parameter", userMessage: "The edit needs a BODY component with text and a known category.");
                if (body?["components"] is JsonArray edited)
                    template.Components = (JsonArray)edited.DeepClone();
                template.Category = category ?? template.Category;
                template.Status = "PENDING";
                template.RejectedReason = null;
                template.Reads = 0;
                return Json(new { success = true });
            });
        });
    }

    private static void MapMessaging(WebApplication app, RouteGroupBuilder graph, StubState state)
    {
        graph.MapPost("/{phoneNumberId}/messages", async (HttpContext http, string phoneNumberId) =>
        {
            var body = await ReadBody(http.Request);
            return WithPhone(http, state, phoneNumberId, account =>
            {
                var to = Str(body, "to");
                var recipientType = Str(body, "recipient_type");
                var type = Str(body, "type") ?? "text";
                var isGroup = Same(recipientType, "group");
                if (!Same(Str(body, "messaging_product"), "whatsapp") || string.IsNullOrWhiteSpace(to))
                    return Error(400, 100, "(#100) The parameters messaging_product and to are required.");
                if (isGroup && !state.Groups.Exists(g => g.Id == to && g.PhoneNumberId == phoneNumberId))
                    return Error(400, 100, $"(#100) Group {to} does not exist.");
                string? templateName = null, language = null, rendered;
                if (type == "text")
                {
                    rendered = Str(body?["text"] as JsonObject, "body");
                    if (string.IsNullOrWhiteSpace(rendered))
                        return Error(400, 100, "(#100) The parameter text['body'] is required.");
                }
                else if (type == "template")
                {
                    var template = body?["template"] as JsonObject;
                    templateName = Str(template, "name");
                    language = LanguageOf(template?["language"]);
                    var stored = state.Data.Graph.Templates.Find(t =>
                        t.WabaId == account.WabaId && Same(t.Name, templateName) && SameLanguage(t.Language, language));
                    if (stored is not { Status: "APPROVED" })
                        return Error(404, 132001, "(#132001) Template name does not exist in the translation",
                            userMessage: $"template name ({templateName}) does not exist in {language}");
                    var parameters = BodyParameters(template);
                    var text = BodyText(stored.Components) ?? string.Empty;
                    if (PlaceholderRegex().Matches(text).Select(m => m.Groups[1].Value).Distinct().Count() != parameters.Count)
                        return Error(400, 132000, "(#132000) Number of parameters does not match the expected number of params");
                    rendered = PlaceholderRegex().Replace(text, m =>
                        int.TryParse(m.Groups[1].Value, out var i) && i >= 1 && i <= parameters.Count ? parameters[i - 1] : m.Value);
                }
                else
                {
                    return Error(400, 100, $"(#100) Unsupported message type {type}.");
                }

                var id = "wamid." + Guid.NewGuid().ToString("N");
                state.Messages.Add(new SentMessage(id, phoneNumberId, to!, recipientType, type, templateName, language, rendered, DateTimeOffset.UtcNow));
                // Nothing is delivered: the message is only kept in state.Messages and printed,
                // where Meta would send it to the recipient.
                Console.WriteLine($"[graph] {type} message to {to}: {rendered}");
                return Json(new
                {
                    messaging_product = "whatsapp",
                    contacts = new[] { new { input = to, wa_id = isGroup ? to : new string(to!.Where(char.IsAsciiDigit).ToArray()) } },
                    messages = new[] { new { id, message_status = type == "template" ? "accepted" : null } }
                });
            });
        });

        graph.MapPost("/{phoneNumberId}/groups", async (HttpContext http, string phoneNumberId) =>
        {
            var body = await ReadBody(http.Request);
            return WithPhone(http, state, phoneNumberId, _ =>
            {
                var subject = Str(body, "subject");
                if (!Same(Str(body, "messaging_product"), "whatsapp") || string.IsNullOrWhiteSpace(subject))
                    return Error(400, 100, "(#100) The parameters messaging_product and subject are required.");
                var participants = (body?["participants"] as JsonArray ?? [])
                    .Select(p => p is JsonObject o ? Str(o, "wa_id") ?? Str(o, "phone") ?? o.ToJsonString() : p?.ToString() ?? string.Empty)
                    .ToList();
                var group = new GroupRecord(state.NextNumericId('5'), phoneNumberId, subject!, participants, DateTimeOffset.UtcNow);
                state.Groups.Add(group);
                return Json(new { id = group.Id });
            });
        });

        // The URL from GET /{mediaId} points here; Meta also wants the bearer token for it.
        app.MapGet("/graph/media-download/{mediaId}", (HttpContext http, string mediaId) => state.Locked(() =>
            FindAccount(state, http) is null ? InvalidToken()
                : state.Media.TryGetValue(mediaId, out var media) ? Results.File(media.Bytes, media.MimeType)
                : Error(404, 100, $"Media {mediaId} was not found.")));

        // Test controls: what was sent, which groups exist, template states, and a media feed.
        app.MapGet("/stub/graph/messages", () => state.Locked(() => Results.Json(state.Messages.ToList(), PlatformEndpoints.Json)));
        app.MapGet("/stub/graph/groups", () => state.Locked(() => Results.Json(state.Groups.ToList(), PlatformEndpoints.Json)));
        app.MapGet("/stub/graph/templates", () => state.Locked(() => Results.Json(state.Data.Graph.Templates
            .Select(t => new { t.Id, t.WabaId, t.Name, t.Language, t.Category, t.Status, t.RejectedReason, t.Reads, Body = BodyText(t.Components) })
            .ToList(), PlatformEndpoints.Json)));
        app.MapGet("/stub/graph/accounts", () => state.Locked(() => Results.Json(state.Data.Graph.Accounts.ToList(), PlatformEndpoints.Json)));
        app.MapPost("/stub/graph/media", async (HttpRequest request, string? mimeType, string? fileName) =>
        {
            using var buffer = new MemoryStream();
            string? contentType = mimeType, name = fileName;
            if (request.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true)
            {
                var file = (await request.ReadFormAsync()).Files.FirstOrDefault();
                await (file?.OpenReadStream() ?? Stream.Null).CopyToAsync(buffer);
                contentType ??= file?.ContentType;
                name ??= file?.FileName;
            }
            else
            {
                await request.Body.CopyToAsync(buffer);
                contentType ??= request.ContentType;
            }

            if (buffer.Length == 0)
                return Results.BadRequest(new { error = "Send the file as multipart/form-data or as the raw body." });
            var media = new MediaRecord(state.NextNumericId('4'), buffer.ToArray(), contentType ?? "application/octet-stream", name);
            state.Locked(() => state.Media[media.Id] = media);
            return Json(new { id = media.Id, mime_type = media.MimeType, file_size = media.Bytes.Length, file_name = media.FileName });
        });
    }

    /// <summary>A PENDING template is decided on its second lookup: rejected when its body says REJECTME, else approved.</summary>
    private static GraphTemplate Read(GraphTemplate template)
    {
        // Meta's review decides a status on its side; here the lookups themselves move it, so
        // listing or fetching a template can change the answer.
        if (template.Status == "PENDING" && ++template.Reads >= 2)
        {
            var rejected = BodyText(template.Components)?.Contains("REJECTME", StringComparison.OrdinalIgnoreCase) == true;
            template.Status = rejected ? "REJECTED" : "APPROVED";
            template.RejectedReason = rejected ? "INVALID_FORMAT" : null;
        }

        return template;
    }

    private static JsonObject TemplateJson(GraphTemplate t, string? fields)
    {
        var row = new JsonObject
        {
            ["id"] = t.Id, ["name"] = t.Name, ["status"] = t.Status, ["language"] = t.Language,
            ["category"] = t.Category, ["components"] = t.Components.DeepClone()
        };
        if (t.RejectedReason is not null)
            row["rejected_reason"] = t.RejectedReason;
        var wanted = fields?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var key in wanted is { Length: > 0 } ? row.Select(p => p.Key).Where(k => k != "id" && !wanted.Contains(k)).ToList() : [])
        {
            row.Remove(key);
        }

        return row;
    }

    private static string? BodyText(JsonArray? components) => components?
        .OfType<JsonObject>()
        .Where(c => Same(Str(c, "type"), "BODY"))
        .Select(c => Str(c, "text"))
        .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));

    private static List<string> BodyParameters(JsonObject? template) => (template?["components"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .Where(c => Same(Str(c, "type"), "body"))
        .SelectMany(c => c["parameters"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .Select(p => Str(p, "text") ?? p.ToJsonString())
        .ToList();

    private static IResult WithWaba(HttpContext http, StubState state, string wabaId, Func<GraphAccount, IResult> action) =>
        state.Locked(() => Caller(http) is { } account && account.WabaId == wabaId ? action(account) : NoObject(http, wabaId));

    private static IResult WithPhone(HttpContext http, StubState state, string phoneNumberId, Func<GraphAccount, IResult> action) =>
        state.Locked(() => Caller(http) is { } account && account.PhoneNumberId == phoneNumberId ? action(account) : NoObject(http, phoneNumberId));

    private static GraphAccount Caller(HttpContext http) => (GraphAccount)http.Items[nameof(GraphAccount)]!;

    private static GraphAccount? FindAccount(StubState state, HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : http.Request.Query["access_token"].ToString();
        return state.Locked(() => state.FindGraphAccountByToken(token));
    }

    private static async Task<JsonObject?> ReadBody(HttpRequest request)
    {
        try
        {
            // Only a JSON body is read; a form-encoded body, which Graph also accepts, fails to
            // parse and gives null, so every field reads as missing.
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonObject? node, string name) =>
        node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static string? LanguageOf(JsonNode? node) => node switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        JsonObject obj => Str(obj, "code"),
        _ => null
    };

    private static bool SameLanguage(string? a, string? b) => Same(a?.Replace('-', '_'), b?.Replace('-', '_'));
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static IResult Json(object value) => Results.Json(value, GraphJson);
    private static IResult InvalidToken() => Error(401, 190, "Invalid OAuth access token - Cannot parse access token");

    private static IResult NoObject(HttpContext http, string id) => Error(400, 100,
        $"Unsupported {http.Request.Method.ToLowerInvariant()} request. Object with ID '{id}' does not exist, cannot be loaded due to missing permissions, or does not support this operation.",
        33, type: "GraphMethodException");

    private static IResult Error(int status, int code, string message, int? subcode = null, string type = "OAuthException", string? userTitle = null, string? userMessage = null) =>
        Results.Json(new
        {
            error = new
            {
                message, type, code, error_subcode = subcode, error_user_title = userTitle, error_user_msg = userMessage,
                fbtrace_id = "Stub" + StubState.NewToken(9)
            }
        }, GraphJson, statusCode: status);

    [GeneratedRegex(@"^v\d+\.\d+$")]
    private static partial Regex VersionRegex();

    [GeneratedRegex("^[a-z0-9_]{1,512}$")]
    private static partial Regex TemplateNameRegex();

    [GeneratedRegex(@"\{\{(\d+)\}\}")]
    private static partial Regex PlaceholderRegex();
}
