// Stand-in for the FlowDesk platform API (/api/v1/...), used only to run and test the desktop
// program here. Routes, members and error codes follow how the desktop calls and reads them.
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlowDesk.Stubs.PlatformApi;

/// <summary>
/// The platform half. Every reply is the envelope the desktop's PlatformApiClient reads; only a
/// missing or unknown bearer token gets a bare 401, because that is what makes the desktop's
/// BearerTokenHandler refresh once.
/// </summary>
public static class PlatformEndpoints
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(60);
    private static readonly string[] ApprovalNames = ["draft", "pending", "approved", "rejected", "paused", "notApplicable"];
    private static readonly string[] ProviderNames =
        ["none", "whatsAppDesktop", "whatsAppApi", "emailSmtp", "emailApi", "sms", "app", "whatsApp", "rcsMobile", "whatsAppWebPlaywright", "telerivet", "email", "manual"];

    public static void MapPlatform(this WebApplication app, StubState state)
    {
        var api = app.MapGroup("/api/v1");
        MapAuth(api, state);
        var secured = api.MapGroup(string.Empty).AddEndpointFilter(async (context, next) =>
        {
            if (FindSession(state, context.HttpContext) is not { } session)
                return Results.Unauthorized();
            context.HttpContext.Items[nameof(Session)] = session;
            return await next(context);
        });
        MapAccount(secured, state);
        MapCatalogue(secured, state);
        MapUpdates(app, secured, state);
        MapWhatsApp(app, secured, state);
    }

    private static void MapAuth(RouteGroupBuilder api, StubState state)
    {
        api.MapPost("/auth/login", async (HttpContext http) =>
        {
            var request = await ReadJson<LoginRequest>(http.Request);
            if (request is null || IsBlank(request.UserName) || IsBlank(request.Password))
                return Fail(http, "validation_error", "E-mail and password are required.");
            lock (state.Gate)
            {
                var user = FindUser(state, request.UserName);
                if (user is null || user.Password != request.Password)
                    return Fail(http, "invalid_credentials", "Invalid e-mail or password.", "authentication");
                if (!user.EmailVerified)
                    return Fail(http, "email_not_verified", "Verify your e-mail address before signing in.", "authentication");
                var deviceId = http.Request.Headers["X-Device-Id"].ToString();
                var (access, refresh, expires) = IssueTokens(state, user, IsBlank(deviceId) ? null : deviceId);
                return Ok(http, new { AccessToken = access, RefreshToken = refresh, ExpiresAtUtc = expires, UserId = user.Id, user.OrganizationId });
            }
        });

        api.MapPost("/auth/refresh", async (HttpContext http) =>
        {
            var request = await ReadJson<RefreshRequest>(http.Request);
            lock (state.Gate)
            {
                // The token only works for the device and tenant it was issued to; a refused
                // attempt does not burn it.
                if (request is null || IsBlank(request.RefreshToken) || !state.RefreshTokens.TryGetValue(request.RefreshToken!, out var old)
                    || (old.DeviceId is not null && !IsBlank(request.DeviceId) && request.DeviceId != old.DeviceId)
                    || (!IsBlank(request.TenantId) && !SameId(request.TenantId, old.Organization.Id)))
                    return Fail(http, "invalid_refresh_token", "The session has expired. Sign in again.", "authentication");
                state.RefreshTokens.Remove(request.RefreshToken!);
                var (access, refresh, expires) = IssueTokens(state, old.User, old.DeviceId ?? request.DeviceId);
                return Ok(http, new { AccessToken = access, RefreshToken = refresh, ExpiresAtUtc = expires });
            }
        });

        api.MapPost("/auth/verify-email", async (HttpContext http) =>
        {
            var request = await ReadJson<TokenRequest>(http.Request);
            return state.Locked(() =>
            {
                if (ConsumeToken(state, "verification", request?.Token) is not { } user)
                    return Fail(http, "invalid_email_verification_token", "The verification code is not valid.");
                user.EmailVerified = true;
                return Ok(http);
            });
        });

        // Both succeed whether or not the address is known, so the reply tells nothing about accounts.
        api.MapPost("/auth/resend-verification-email", async (HttpContext http) =>
        {
            var request = await ReadJson<EmailRequest>(http.Request);
            return state.Locked(() =>
            {
                if (FindUser(state, request?.Email) is { EmailVerified: false } user)
                    IssueMailToken(state, "verification", user);
                return Ok(http);
            });
        });
        api.MapPost("/auth/forgot-password", async (HttpContext http) =>
        {
            var request = await ReadJson<EmailRequest>(http.Request);
            return state.Locked(() =>
            {
                if (FindUser(state, request?.Email) is { } user)
                    IssueMailToken(state, "reset", user);
                return Ok(http);
            });
        });

        api.MapPost("/auth/reset-password", async (HttpContext http) =>
        {
            var request = await ReadJson<ResetRequest>(http.Request);
            if (request is null || IsBlank(request.NewPassword) || request.NewPassword!.Length < 8)
                return Fail(http, "validation_error", "New password must be at least 8 characters.");
            if (request.NewPassword != request.ConfirmPassword)
                return Fail(http, "validation_error", "New password and confirmation do not match.");
            return state.Locked(() =>
            {
                if (ConsumeToken(state, "reset", request.Token) is not { } user)
                    return Fail(http, "invalid_password_reset_token", "The reset code is not valid.");
                user.Password = request.NewPassword;
                foreach (var stale in state.RefreshTokens.Where(pair => pair.Value.User == user).Select(pair => pair.Key).ToList())
                    state.RefreshTokens.Remove(stale);
                return Ok(http);
            });
        });
    }

    private static void MapAccount(RouteGroupBuilder secured, StubState state)
    {
        secured.MapGet("/auth/me", (HttpContext http) =>
        {
            var user = Caller(http).User;
            return Ok(http, new { user.Id, user.OrganizationId, user.Email, user.FirstName, user.LastName });
        });
        secured.MapGet("/organizations/{id}", (HttpContext http, string id) =>
        {
            var org = Caller(http).Organization;
            return SameId(id, org.Id)
                ? Ok(http, new { org.Id, org.Name, org.ModuleType })
                : Fail(http, "forbidden", "You can only read your own organization.", "authorization");
        });

        secured.MapPost("/devices/register", async (HttpContext http) =>
        {
            var request = await ReadJson<RegisterDeviceRequest>(http.Request);
            var org = Caller(http).Organization;
            if (request is null || IsBlank(request.DeviceId) || IsBlank(request.DeviceName))
                return Fail(http, "validation_error", "DeviceId and DeviceName are required.");
            if (!IsBlank(request.OrganizationId) && !SameId(request.OrganizationId, org.Id))
                return Fail(http, "organization_mismatch", "The device belongs to another organization.", "business");
            return state.Locked(() =>
            {
                var device = state.Devices.Find(d => d.OrganizationId == org.Id && d.DeviceId == request.DeviceId);
                if (device?.Status == "revoked")
                    return Fail(http, "device_revoked", "This device has been revoked. Contact your administrator.", "business");
                if (device is null)
                    state.Devices.Add(device = new DeviceRecord(Guid.NewGuid().ToString(), org.Id, request.DeviceId!));
                device.DeviceName = request.DeviceName!;
                device.OperatingSystem = request.OperatingSystem;
                device.ApplicationVersion = request.ApplicationVersion;
                return Ok(http, DeviceDto(device));
            });
        });

        secured.MapPost("/devices/heartbeat", async (HttpContext http) =>
        {
            var request = await ReadJson<HeartbeatRequest>(http.Request);
            var org = Caller(http).Organization;
            return state.Locked(() =>
            {
                var device = state.Devices.Find(d => d.OrganizationId == org.Id && d.DeviceId == request?.DeviceId);
                if (device is null)
                    return Fail(http, "device_not_found", "This device is not registered.", "notFound");
                if (device.Status == "revoked")
                    return Fail(http, "device_revoked", "This device has been revoked. Contact your administrator.", "business");
                device.LastHeartbeatUtc = DateTimeOffset.UtcNow;
                device.ApplicationVersion = request!.ApplicationVersion ?? device.ApplicationVersion;
                return Ok(http, DeviceDto(device));
            });
        });

        // The licence server stand-in knows no key at all, so every activation and check is refused.
        secured.MapPost("/licenses/activate", (HttpContext http) => Fail(http, "invalid_license_key", "The licence key is not valid.", "business"));
        secured.MapPost("/licenses/validate", (HttpContext http) => Fail(http, "invalid_license_key", "The licence key is not valid.", "business"));
        secured.MapGet("/licenses/current", (HttpContext http) => Fail(http, "license_not_found", "No licence is assigned to this organization.", "notFound"));
    }

    private static void MapCatalogue(RouteGroupBuilder secured, StubState state)
    {
        secured.MapGet("/templates", (HttpContext http) => state.Locked(() => Ok(http, Caller(http).Organization.Templates)));
        secured.MapGet("/reminder-profiles", (HttpContext http) => state.Locked(() => Ok(http, Caller(http).Organization.ReminderProfiles)));
        secured.MapGet("/filing-types", (HttpContext http) => state.Locked(() => Ok(http, Caller(http).Organization.FilingTypes)));
        secured.MapGet("/whatsapp/pricing", (HttpContext http) => state.Locked(() => Ok(http, state.Data.Pricing)));
        secured.MapGet("/module-ui-vocabularies", (HttpContext http) => Ok(http, state.Data.Vocabularies
            .Where(v => string.Equals(v.ModuleType, Caller(http).Organization.ModuleType, StringComparison.OrdinalIgnoreCase))));

        secured.MapPut("/templates", async (HttpContext http) =>
        {
            var request = await ReadJson<UpsertTemplateRequest>(http.Request);
            if (request is null || IsBlank(request.Code))
                return Fail(http, "validation_error", "Code is required.");
            var org = Caller(http).Organization;
            var language = IsBlank(request.Language) ? "en" : request.Language!.Trim();
            return state.Locked(() =>
            {
                // Matched by id, then by code and language, so a desktop that lost the id still
                // updates its row instead of adding a twin; an unknown Guid id is kept.
                var template = org.Templates.Find(t => SameId(t.Id, request.Id)) ?? org.Templates.Find(t => Same(t.Code, request.Code) && Same(t.Language, language));
                if (template is null)
                    org.Templates.Add(template = new TemplateRecord { Id = Guid.TryParse(request.Id, out var id) ? id.ToString() : Guid.NewGuid().ToString(), Version = 0 });
                template.Version++;
                template.Code = request.Code!.Trim();
                template.Language = language;
                template.Title = request.Title;
                template.Content = request.Content;
                template.ModuleType = org.ModuleType;
                template.MetaTemplateName = request.MetaTemplateName;
                template.MetaCategory = request.MetaCategory;
                template.WhatsAppApprovalStatus = EnumText(request.WhatsAppApprovalStatus, ApprovalNames) ?? template.WhatsAppApprovalStatus;
                template.MetaRejectionReason = request.MetaRejectionReason;
                template.LastSubmittedUtc = request.LastSubmittedUtc;
                template.MetaLanguage = request.MetaLanguage;
                template.MetaParameterNames = request.MetaParameterNames;
                template.Channels = ParseChannels(request.Channels) ?? template.Channels;
                return Ok(http, template);
            });
        });

        // Explicit Task<IResult> return types keep these off MapPost's RequestDelegate overload,
        // which would drop the result.
        secured.MapPost("/reminder-profiles", Task<IResult> (HttpContext http) => SaveProfileAsync(http, state, null));
        secured.MapPut("/reminder-profiles/{id}", Task<IResult> (HttpContext http, string id) => SaveProfileAsync(http, state, id));
        secured.MapPost("/filing-types", Task<IResult> (HttpContext http) => SaveFilingTypeAsync(http, state, null));
        secured.MapPut("/filing-types/{id}", Task<IResult> (HttpContext http, string id) => SaveFilingTypeAsync(http, state, id));
    }

    private static async Task<IResult> SaveProfileAsync(HttpContext http, StubState state, string? id)
    {
        var request = await ReadJson<ReminderProfileRequest>(http.Request);
        if (request is null || IsBlank(request.Name))
            return Fail(http, "validation_error", "Name is required.");
        var org = Caller(http).Organization;
        return state.Locked(() =>
        {
            var profile = id is null ? new ReminderProfileRecord { ModuleType = org.ModuleType, Version = 0 } : org.ReminderProfiles.Find(p => SameId(p.Id, id));
            if (profile is null)
                return Fail(http, "reminder_profile_not_found", $"Reminder profile {id} was not found.", "notFound");
            var missing = request.Steps?.FirstOrDefault(s => !IsBlank(s.TemplateId) && !org.Templates.Exists(t => SameId(t.Id, s.TemplateId)));
            if (missing is not null)
                return Fail(http, "template_not_found", $"Template {missing.TemplateId} was not found.", "notFound");
            profile.Name = request.Name!.Trim();
            profile.Description = request.Description;
            profile.IsDefault = request.IsDefault;
            profile.IsActive = request.IsActive ?? true;
            profile.FilingTypeCode = request.FilingTypeCode;
            profile.Version++;
            profile.Steps = (request.Steps ?? []).OrderBy(s => s.Sequence).Select(step => new ReminderStepRecord(
                Guid.TryParse(step.Id, out var stepId) ? stepId.ToString() : Guid.NewGuid().ToString(),
                step.Sequence, step.OffsetDays, EnumText(step.ActionType, ProviderNames) ?? "none",
                IsBlank(step.TemplateId) ? null : step.TemplateId, step.StopIfCompleted ?? true, step.Name, step.Description)).ToList();
            if (id is null)
                org.ReminderProfiles.Add(profile);
            return Ok(http, profile);
        });
    }

    private static async Task<IResult> SaveFilingTypeAsync(HttpContext http, StubState state, string? id)
    {
        var request = await ReadJson<FilingTypeRequest>(http.Request);
        if (request is null || IsBlank(request.Name) || (id is null && IsBlank(request.Code)))
            return Fail(http, "validation_error", id is null ? "Code and name are required." : "Name is required.");
        var org = Caller(http).Organization;
        return state.Locked(() =>
        {
            var filingType = id is null ? null : org.FilingTypes.Find(f => SameId(f.Id, id));
            if (id is not null && filingType is null)
                return Fail(http, "filing_type_not_found", $"Filing type {id} was not found.", "notFound");
            if (id is null && org.FilingTypes.Exists(f => Same(f.Code, request.Code!.Trim())))
                return Fail(http, "validation_error", $"A filing type with code {request.Code} already exists.", "conflict");
            if (filingType is null)
                org.FilingTypes.Add(filingType = new FilingTypeRecord { Code = request.Code!.Trim(), ModuleType = org.ModuleType, Version = 0 });
            filingType.Name = request.Name!.Trim();
            filingType.Description = request.Description;
            filingType.SortOrder = request.SortOrder;
            filingType.IsActive = request.IsActive ?? true;
            filingType.DefaultPaymentFrequency = request.DefaultPaymentFrequency;
            filingType.DefaultMonth = request.DefaultMonth;
            filingType.DefaultDayOfMonth = request.DefaultDayOfMonth;
            filingType.Version++;
            return Ok(http, filingType);
        });
    }

    private static void MapUpdates(WebApplication app, RouteGroupBuilder secured, StubState state)
    {
        secured.MapPost("/updates/check", async (HttpContext http) =>
        {
            var request = await ReadJson<UpdateCheckRequest>(http.Request);
            if (ParseVersion(request?.CurrentVersion) is not { } current)
                return Fail(http, "invalid_version_format", "CurrentVersion must look like 1.2.3.");

            // Only releases whose installer really is in the downloads folder are offered.
            var newest = state.Data.Releases
                .Select(release => (Release: release, Version: ParseVersion(release.Version), Package: state.FindPackage(release)))
                .Where(item => item.Version is not null && item.Package is not null)
                .OrderByDescending(item => item.Version)
                .FirstOrDefault();
            if (newest.Release is null || newest.Version! <= current)
                return Ok(http, new { IsUpdateAvailable = false, request!.CurrentVersion, request.Channel });
            return Ok(http, new
            {
                IsUpdateAvailable = true,
                newest.Release.IsForced,
                request!.CurrentVersion,
                TargetVersion = newest.Release.Version,
                TargetVersionId = newest.Release.Version,
                Channel = request.Channel ?? "stable",
                DownloadUrl = "/downloads/" + Uri.EscapeDataString(Path.GetFileName(newest.Release.FileName)),
                PackageSha512 = newest.Package!.Sha512,
                PackageSizeBytes = newest.Package.Size,
                newest.Release.ReleaseNotes
            });
        });

        app.MapGet("/downloads/{fileName}", (string fileName) =>
            state.Data.Releases.Find(r => Same(Path.GetFileName(r.FileName), fileName)) is { } release && state.FindPackage(release) is { } package
                ? Results.File(package.Path, "application/octet-stream", Path.GetFileName(package.Path))
                : Results.NotFound());
    }

    private static void MapWhatsApp(WebApplication app, RouteGroupBuilder secured, StubState state)
    {
        app.MapGet("/whatsapp/embedded-signup", (string? autostart) =>
        {
            var code = new SignupCode("stub-code-" + StubState.NewToken(12), state.NextNumericId('1'), state.NextNumericId('2'));
            state.Locked(() => state.SignupCodes[code.Code] = code);
            var message = JsonSerializer.Serialize(new { type = "whatsapp-signup-code", code = code.Code, wabaId = code.WabaId, phoneNumberId = code.PhoneNumberId });
            return Results.Content(SignupPage(message.Replace("<", "\\u003c"), code, autostart is "1" or "true"), "text/html; charset=utf-8");
        });

        secured.MapPost("/whatsapp/embedded-signup/complete", async (HttpContext http) =>
        {
            var request = await ReadJson<SignupCompleteRequest>(http.Request);
            if (request?.Pin is not { Length: 6 } pin || !pin.All(char.IsAsciiDigit))
                return Fail(http, "validation_error", "A six-digit PIN is required.");
            var org = Caller(http).Organization;
            return state.Locked(() =>
            {
                if (IsBlank(request.Code) || !state.SignupCodes.TryGetValue(request.Code!, out var code) || code.Used)
                    return Fail(http, "whatsapp_graph_failed", "The sign-up code is not valid or was already used. Start Connect with Meta again.");
                if (code.WabaId != request.WabaId || code.PhoneNumberId != request.PhoneNumberId)
                    return Fail(http, "validation_error", "The WABA ID and Phone Number ID do not belong to this sign-up code.");
                code.Used = true;
                var account = new GraphAccount
                {
                    AccessToken = "stub-graph-" + StubState.NewToken(), WabaId = code.WabaId, PhoneNumberId = code.PhoneNumberId,
                    DisplayPhoneNumber = "+91 90000 " + code.PhoneNumberId[^5..], VerifiedName = org.Name, OrganizationId = org.Id,
                    Subscribed = true, Registered = true, Pin = pin
                };
                state.Data.Graph.Accounts.Add(account);
                return Ok(http, new { account.AccessToken, account.PhoneNumberId, account.WabaId, Warning = (string?)null, WebhookSubscribed = true });
            });
        });

        // Envelopes of a WABA an organization connected go to that organization only; those of the
        // seeded or an unknown WABA go to everyone.
        secured.MapGet("/whatsapp/inbound", (HttpContext http) => state.Locked(() => Ok(http, state.Inbound
            .Where(e => state.Data.Graph.Accounts.Find(a => a.WabaId == e.WabaId)?.OrganizationId is not { } owner || owner == Caller(http).Organization.Id)
            .OrderBy(e => e.ReceivedUtc))));
        secured.MapPost("/whatsapp/inbound/{id:guid}/ack", (HttpContext http, Guid id) => state.Locked(() =>
        {
            state.Inbound.RemoveAll(e => e.Id == id);
            return Ok(http);
        }));

        // Test controls: read the outbox, revoke a device, expire sessions, feed a Meta webhook.
        app.MapGet("/stub/outbox", () => state.Locked(() => Results.Json(state.Outbox.GroupBy(t => t.Email)
            .ToDictionary(group => group.Key, group => group.Select(t => new { t.Kind, t.Token, t.IssuedUtc, t.Used }).ToList()), Json)));
        app.MapPost("/stub/devices/{deviceId}/revoke", (string deviceId) => state.Locked(() =>
        {
            var devices = state.Devices.FindAll(d => d.DeviceId == deviceId);
            devices.ForEach(d => d.Status = "revoked");
            return devices.Count == 0 ? Results.NotFound() : Results.Json(devices, Json);
        }));
        app.MapPost("/stub/auth/expire-access-tokens", () => state.Locked(() =>
        {
            var expired = state.AccessTokens.Count;
            state.AccessTokens.Clear();
            return Results.Json(new { expired }, Json);
        }));
        app.MapPost("/stub/whatsapp/inbound", async (HttpRequest request) =>
        {
            JsonElement payload;
            try
            {
                payload = (await JsonSerializer.DeserializeAsync<JsonElement>(request.Body)).Clone();
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "The body must be a Meta webhook JSON object." });
            }

            var wabaId = payload.TryGetProperty("entry", out var entry) && entry.ValueKind == JsonValueKind.Array && entry.GetArrayLength() > 0
                && entry[0].TryGetProperty("id", out var wabaElement) ? wabaElement.ToString() : string.Empty;
            var envelope = new InboundEnvelope(Guid.NewGuid(), DateTime.UtcNow, wabaId, payload);
            lock (state.Gate)
                state.Inbound.Add(envelope);
            return Results.Json(new { envelope.Id, envelope.WabaId }, Json);
        });
    }

    private static string SignupPage(string message, SignupCode code, bool autostart) => $$"""
        <!doctype html>
        <html><head><meta charset="utf-8"><title>WhatsApp Business sign-up (stand-in)</title>
        <style>body{font-family:sans-serif;margin:2em;max-width:40em}button{font-size:1.1em;padding:.5em 1em}</style></head>
        <body>
        <h1>Connect WhatsApp Business</h1>
        <p>This page stands in for Meta's Embedded Signup. It grants WABA <b>{{code.WabaId}}</b> with phone number ID <b>{{code.PhoneNumberId}}</b>.</p>
        <button id="finish" type="button">Finish sign-up</button>
        <p id="state"></p>
        <script type="application/json" id="signup-result">{{message}}</script>
        <script>
        (function () {
          var result = JSON.parse(document.getElementById('signup-result').textContent);
          function send() {
            var text = JSON.stringify(result);
            if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(text); }
            else if (window.opener) { window.opener.postMessage(text, '*'); }
            document.getElementById('state').textContent = 'Sign-up result sent to FlowDesk.';
          }
          document.getElementById('finish').addEventListener('click', send);
          if ({{(autostart ? "true" : "false")}}) { window.addEventListener('load', send); }
        })();
        </script>
        </body></html>
        """;

    private static (string Access, string Refresh, DateTimeOffset Expires) IssueTokens(StubState state, UserRecord user, string? deviceId)
    {
        var session = new Session(user, state.FindOrganization(user.OrganizationId)!, deviceId, DateTimeOffset.UtcNow.Add(AccessTokenLifetime));
        var (access, refresh) = ("stub-access-" + StubState.NewToken(), "stub-refresh-" + StubState.NewToken());
        state.AccessTokens[access] = session;
        state.RefreshTokens[refresh] = session;
        return (access, refresh, session.ExpiresAtUtc);
    }

    private static Session? FindSession(StubState state, HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? null : state.Locked(() =>
            state.AccessTokens.TryGetValue(header[7..].Trim(), out var session) && session.ExpiresAtUtc > DateTimeOffset.UtcNow ? session : null);
    }

    /// <summary>Codes are six digits and go to the console, so a person can type them in.</summary>
    private static void IssueMailToken(StubState state, string kind, UserRecord user)
    {
        var token = new IssuedToken(kind, user.Email, Random.Shared.Next(0, 1_000_000).ToString("D6"), DateTimeOffset.UtcNow);
        state.Outbox.Add(token);
        Console.WriteLine($"[outbox] {kind} code for {user.Email}: {token.Token}");
    }

    /// <summary>Gives every unverified seeded user a first verification code.</summary>
    public static void IssueInitialTokens(StubState state) =>
        state.Data.Users.Where(u => !u.EmailVerified).ToList().ForEach(user => IssueMailToken(state, "verification", user));

    /// <summary>Only the newest unused code of its kind for a user counts; sending a new one kills the older ones.</summary>
    private static UserRecord? ConsumeToken(StubState state, string kind, string? token)
    {
        var issued = state.Outbox.FindLast(t => t.Kind == kind && t.Token == token?.Trim());
        if (issued is null || issued.Used || state.Outbox.FindLast(t => t.Kind == kind && t.Email == issued.Email) != issued)
            return null;
        issued.Used = true;
        return FindUser(state, issued.Email);
    }

    private static object DeviceDto(DeviceRecord d) =>
        new { d.Id, d.DeviceId, d.DeviceName, d.OperatingSystem, d.ApplicationVersion, d.Status, d.RegisteredAtUtc, d.LastHeartbeatUtc };

    private static Session Caller(HttpContext http) => (Session)http.Items[nameof(Session)]!;
    private static UserRecord? FindUser(StubState state, string? email) => state.Data.Users.Find(u => Same(u.Email, email?.Trim()));

    /// <summary>Serialized at once, inside the caller's lock, so no later request changes the rows mid-write.</summary>
    private static IResult Ok(HttpContext http, object? value = null) =>
        Write(new Envelope(true, null, CorrelationId(http), new EnvelopeResult(value, true, null)), HttpStatusCode.OK);

    /// <summary>The HTTP status follows the error type; the envelope carries the code the desktop acts on.</summary>
    private static IResult Fail(HttpContext http, string code, string message, string type = "validation") =>
        Write(new Envelope(false, message, CorrelationId(http), new EnvelopeResult(null, false, new EnvelopeError(code, message, type))), type switch
        {
            "authentication" => HttpStatusCode.Unauthorized,
            "authorization" => HttpStatusCode.Forbidden,
            "notFound" => HttpStatusCode.NotFound,
            "conflict" => HttpStatusCode.Conflict,
            "business" => HttpStatusCode.UnprocessableEntity,
            _ => HttpStatusCode.BadRequest
        });

    private static IResult Write(Envelope envelope, HttpStatusCode status) =>
        Results.Text(JsonSerializer.Serialize(envelope, Json), "application/json; charset=utf-8", statusCode: (int)status);

    private static string CorrelationId(HttpContext http) => http.Request.Headers["X-Correlation-Id"].FirstOrDefault() ?? http.TraceIdentifier;

    /// <summary>Reads the body whatever its content type; unreadable JSON gives null, which callers answer with validation_error.</summary>
    private static async Task<T?> ReadJson<T>(HttpRequest request) where T : class
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        try
        {
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Enums arrive as camelCase names or as numbers; both are kept as the camelCase name.</summary>
    private static string? EnumText(JsonElement? value, string[] names) => value switch
    {
        { ValueKind: JsonValueKind.String } text when text.GetString() is { Length: > 0 } name => char.ToLowerInvariant(name[0]) + name[1..],
        { ValueKind: JsonValueKind.Number } number when number.TryGetInt32(out var index) && index >= 0 && index < names.Length => names[index],
        _ => null
    };

    /// <summary>The desktop sends channels as bare enum values; the TemplateDto shape {channel, isActive} is taken too.</summary>
    private static List<TemplateChannelRecord>? ParseChannels(JsonElement? channels) => channels is { ValueKind: JsonValueKind.Array } array
        ? array.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.Object
            ? new TemplateChannelRecord(EnumText(item.TryGetProperty("channel", out var channel) ? channel : null, ProviderNames) ?? "none",
                !item.TryGetProperty("isActive", out var active) || active.ValueKind != JsonValueKind.False)
            : new TemplateChannelRecord(EnumText(item, ProviderNames) ?? "none", true)).ToList()
        : null;

    private static Version? ParseVersion(string? text) =>
        text?.Trim().TrimStart('v', 'V').Split('-', '+')[0] is { } core && Version.TryParse(core.Contains('.') ? core : core + ".0", out var version) ? version : null;

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static bool SameId(string? a, string? b) => !IsBlank(a) && Same(a!.Trim(), b);

    private sealed record Envelope(bool Success, string? FailureMessage, string CorrelationId, EnvelopeResult Result);
    private sealed record EnvelopeResult(object? Value, bool IsSuccess, EnvelopeError? Error);
    private sealed record EnvelopeError(string Code, string Message, string Type);
    private sealed record LoginRequest(string? UserName, string? Password, string? TenantId);
    private sealed record RefreshRequest(string? RefreshToken, string? DeviceId, string? TenantId);
    private sealed record TokenRequest(string? Token);
    private sealed record EmailRequest(string? Email);
    private sealed record ResetRequest(string? Token, string? NewPassword, string? ConfirmPassword);
    private sealed record RegisterDeviceRequest(string? DeviceId, string? DeviceName, string? OperatingSystem, string? ApplicationVersion, string? OrganizationId);
    private sealed record HeartbeatRequest(string? DeviceId, DateTimeOffset? TimestampUtc, string? ApplicationVersion, string? Status);
    private sealed record UpsertTemplateRequest(
        string? Id, string? Code, string? Language, string? Title, string? Content, string? MetaTemplateName, string? MetaCategory,
        JsonElement? WhatsAppApprovalStatus, string? MetaRejectionReason, DateTime? LastSubmittedUtc, string? MetaLanguage,
        string? MetaParameterNames, JsonElement? Channels);
    private sealed record ReminderProfileRequest(string? Name, string? Description, bool IsDefault, bool? IsActive, string? FilingTypeCode, List<ReminderStepRequest>? Steps);
    private sealed record ReminderStepRequest(string? Id, int Sequence, int OffsetDays, JsonElement? ActionType, string? TemplateId, bool? StopIfCompleted, string? Name, string? Description);
    private sealed record FilingTypeRequest(string? Code, string? Name, string? Description, int SortOrder, bool? IsActive, string? DefaultPaymentFrequency, int? DefaultMonth, int? DefaultDayOfMonth);
    private sealed record UpdateCheckRequest(string? CurrentVersion, string? Channel, string? Platform, string? DeviceId);
    private sealed record SignupCompleteRequest(string? Code, string? WabaId, string? PhoneNumberId, string? Pin);
}
