// Stand-in for the FlowDesk platform API and Meta's WhatsApp Graph API, used only to run and test
// the desktop program here. It is written from how the desktop calls these servers, not from theirs.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FlowDesk.Stubs.PlatformApi;

/// <summary>The seed file's shape; after loading, the same objects are the live in-memory state.</summary>
public sealed class Seed
{
    public List<OrganizationRecord> Organizations { get; set; } = [];
    public List<UserRecord> Users { get; set; } = [];
    public List<VocabularyRecord> Vocabularies { get; set; } = [];
    public PricingRecord Pricing { get; set; } = new();
    public List<ReleaseRecord> Releases { get; set; } = [];
    public GraphSeed Graph { get; set; } = new();
}

/// <summary>An organization owns its catalogue, so each practice sees only its own rows.</summary>
public sealed class OrganizationRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? ModuleType { get; set; }
    public List<TemplateRecord> Templates { get; set; } = [];
    public List<ReminderProfileRecord> ReminderProfiles { get; set; } = [];
    public List<FilingTypeRecord> FilingTypes { get; set; } = [];
}

/// <summary>Passwords are plain text: the accounts are test accounts of a stand-in.</summary>
public sealed class UserRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string OrganizationId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool EmailVerified { get; set; }
}

/// <summary>Serialized as TemplateDto. Enum-valued members stay strings so that values the stand-in does not know still round-trip.</summary>
public sealed class TemplateRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Code { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? ModuleType { get; set; }
    public string? MetaTemplateName { get; set; }
    public string? MetaCategory { get; set; }
    public string WhatsAppApprovalStatus { get; set; } = "draft";
    public string? MetaRejectionReason { get; set; }
    public DateTime? LastSubmittedUtc { get; set; }
    public string? MetaLanguage { get; set; }
    public string? MetaParameterNames { get; set; }
    public List<TemplateChannelRecord> Channels { get; set; } = [];
    public int Version { get; set; } = 1;
}

public sealed record TemplateChannelRecord(string Channel, bool IsActive);

/// <summary>Serialized as ReminderProfileDto; Version goes up on every update so the desktop can tell edits apart.</summary>
public sealed class ReminderProfileRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public string? FilingTypeCode { get; set; }
    public string? ModuleType { get; set; }
    public int Version { get; set; } = 1;
    public List<ReminderStepRecord> Steps { get; set; } = [];
}

public sealed record ReminderStepRecord(
    string Id, int Sequence, int OffsetDays, string ActionType, string? TemplateId, bool StopIfCompleted, string? Name, string? Description);

public sealed class FilingTypeRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? ModuleType { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public string? DefaultPaymentFrequency { get; set; }
    public int? DefaultMonth { get; set; }
    public int? DefaultDayOfMonth { get; set; }
    public int Version { get; set; } = 1;
}

public sealed record VocabularyRecord(string Id, string ModuleType, string FieldKey, string? Label, string? ShortLabel, string? Placeholder, string? HelpText, int Version);

public sealed class PricingRecord
{
    public decimal UtilityRateInr { get; set; }
    public decimal MarketingRateInr { get; set; }
    public string Currency { get; set; } = "INR";
    public DateTimeOffset ModifiedOn { get; set; }
}

public sealed record ReleaseRecord(string Version, bool IsForced, string FileName, string? ReleaseNotes);

public sealed class GraphSeed
{
    public List<GraphAccount> Accounts { get; set; } = [];
    public List<GraphTemplate> Templates { get; set; } = [];
}

/// <summary>One access token owns one WABA and one phone number, as after an Embedded Signup.</summary>
public sealed class GraphAccount
{
    public string AccessToken { get; set; } = string.Empty;
    public string WabaId { get; set; } = string.Empty;
    public string PhoneNumberId { get; set; } = string.Empty;
    public string? DisplayPhoneNumber { get; set; }
    public string? VerifiedName { get; set; }
    /// <summary>Null for the seeded account, which every organization may poll inbound messages of.</summary>
    public string? OrganizationId { get; set; }
    public bool Subscribed { get; set; }
    public bool Registered { get; set; }
    public string? Pin { get; set; }
}

/// <summary>Reads counts the lookups of a PENDING template; the second one decides it.</summary>
public sealed class GraphTemplate
{
    public string Id { get; set; } = string.Empty;
    public string WabaId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    public string Category { get; set; } = "UTILITY";
    public string Status { get; set; } = "PENDING";
    public string? RejectedReason { get; set; }
    public JsonArray Components { get; set; } = [];
    public int Reads { get; set; }
}

public sealed record Session(UserRecord User, OrganizationRecord Organization, string? DeviceId, DateTimeOffset ExpiresAtUtc);
public sealed record IssuedToken(string Kind, string Email, string Token, DateTimeOffset IssuedUtc) { public bool Used { get; set; } }
public sealed record DeviceRecord(string Id, string OrganizationId, string DeviceId)
{
    public string DeviceName { get; set; } = string.Empty;
    public string? OperatingSystem { get; set; }
    public string? ApplicationVersion { get; set; }
    public string Status { get; set; } = "active";
    public DateTimeOffset RegisteredAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
}
public sealed record SignupCode(string Code, string WabaId, string PhoneNumberId) { public bool Used { get; set; } }
public sealed record InboundEnvelope(Guid Id, DateTime ReceivedUtc, string WabaId, JsonElement Payload);
public sealed record SentMessage(string Id, string PhoneNumberId, string To, string? RecipientType, string Type, string? TemplateName, string? Language, string? RenderedText, DateTimeOffset TimeUtc);
public sealed record GroupRecord(string Id, string PhoneNumberId, string Subject, IReadOnlyList<string> Participants, DateTimeOffset CreatedUtc);
public sealed record MediaRecord(string Id, byte[] Bytes, string MimeType, string? FileName);
public sealed record PackageInfo(string Path, string Sha512, long Size, DateTime LastWriteUtc);

/// <summary>
/// All mutable state of both stand-ins behind one lock: requests are few, so simple locking is
/// clearer than concurrent collections.
/// </summary>
public sealed class StubState
{
    public static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private long nextNumericId = 1000;
    private readonly Dictionary<string, PackageInfo> packages = new(StringComparer.OrdinalIgnoreCase);

    private StubState(Seed data, string downloadsDirectory)
    {
        Data = data;
        DownloadsDirectory = downloadsDirectory;
    }

    public object Gate { get; } = new();
    public Seed Data { get; }
    public string DownloadsDirectory { get; }
    public Dictionary<string, Session> AccessTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Session> RefreshTokens { get; } = new(StringComparer.Ordinal);
    public List<IssuedToken> Outbox { get; } = [];
    public List<DeviceRecord> Devices { get; } = [];
    public Dictionary<string, SignupCode> SignupCodes { get; } = new(StringComparer.Ordinal);
    public List<InboundEnvelope> Inbound { get; } = [];
    public List<SentMessage> Messages { get; } = [];
    public List<GroupRecord> Groups { get; } = [];
    public Dictionary<string, MediaRecord> Media { get; } = new(StringComparer.Ordinal);

    public static StubState Load(string seedPath, string downloadsDirectory)
    {
        var data = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), SeedJson)
                   ?? throw new InvalidDataException($"Seed file {seedPath} is empty.");
        var state = new StubState(data, downloadsDirectory);
        foreach (var release in data.Releases)
        {
            var package = state.FindPackage(release);
            Console.WriteLine(package is null
                ? $"[updates] {release.Version}: {release.FileName} not in {downloadsDirectory}; not offered."
                : $"[updates] {release.Version}: {release.FileName}, {package.Size} bytes, SHA-512 {package.Sha512[..16]}...");
        }

        return state;
    }

    /// <summary>Meta-style numeric ids; the first digit tells the kind (1 WABA, 2 phone, 3 template, 4 media, 5 group).</summary>
    public string NextNumericId(char kind) => kind + Interlocked.Increment(ref nextNumericId).ToString("D14");

    public static string NewToken(int bytes = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Runs one piece of request handling under the state lock.</summary>
    public T Locked<T>(Func<T> action)
    {
        lock (Gate)
        {
            return action();
        }
    }

    public OrganizationRecord? FindOrganization(string? id) =>
        Data.Organizations.FirstOrDefault(org => string.Equals(org.Id, id, StringComparison.OrdinalIgnoreCase));

    public GraphAccount? FindGraphAccountByToken(string? token) =>
        string.IsNullOrEmpty(token) ? null : Data.Graph.Accounts.FirstOrDefault(account => account.AccessToken == token);

    /// <summary>
    /// The hash is worked out when the file is first seen and again when its size or time
    /// changes, so an installer dropped in while running is offered without a restart.
    /// </summary>
    public PackageInfo? FindPackage(ReleaseRecord release)
    {
        var fileName = Path.GetFileName(release.FileName);
        var path = Path.Combine(DownloadsDirectory, fileName);
        if (string.IsNullOrEmpty(fileName) || !File.Exists(path))
        {
            return null;
        }

        var file = new FileInfo(path);
        lock (packages)
        {
            if (packages.TryGetValue(fileName, out var known) && known.Size == file.Length && known.LastWriteUtc == file.LastWriteTimeUtc)
            {
                return known;
            }

            using var stream = file.OpenRead();
            var package = new PackageInfo(path, Convert.ToHexStringLower(SHA512.HashData(stream)), file.Length, file.LastWriteTimeUtc);
            packages[fileName] = package;
            return package;
        }
    }
}
