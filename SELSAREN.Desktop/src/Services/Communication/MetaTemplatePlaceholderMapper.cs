/*
 * Converts named {{Name}} placeholders into Meta Cloud API positional placeholders. It also builds
 * and checks the string metadata that a WhatsApp API send carries. BuildCloudApiOutboundMetadata
 * resolves parameter names from stored JSON first, then by scanning content with ToMetaBody. It
 * maps variables to positional values and writes both lists as JSON under MetaParameterNames and
 * TemplateParametersJson. EnsureCloudApiSendReady later reads those same keys and throws
 * InvalidOperationException with the message constants when the name, the approval or a value is
 * missing. Because the writer and the checker share these key strings, renaming a key on one side
 * alone breaks sends.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Communication;

/// <summary>
/// Maps SELSAREN template variables to Meta Cloud API positional placeholders ({{1}}, {{2}}, …).
/// </summary>
public static partial class MetaTemplatePlaceholderMapper
{
    /// <summary>
    /// The first three messages below are thrown by EnsureCloudApiSendReady, so callers see exactly
    /// this text.
    /// </summary>
    public const string MissingMetadataMessage = "WhatsApp API send requires Cloud API template metadata.";
    public const string MissingMetaNameMessage = "Meta Name is required to send a WhatsApp API template.";
    public const string NotApprovedMessage = "WhatsApp Cloud API templates must be Approved before sending.";
    public const string MissingLinkedTemplateMessage = "This WhatsApp API step has no linked template.";

    /// <summary>
    /// Approval alone is not enough: a blank or whitespace Meta name also returns false.
    /// </summary>
    public static bool IsApprovedForCloudApi(WhatsAppApprovalStatus status, string metaTemplateName) =>
        status == WhatsAppApprovalStatus.Approved && !string.IsNullOrWhiteSpace(metaTemplateName);

    /// <summary>
    /// Checks run in a fixed order: metadata present, then name, then approval, then parameter
    /// values. Parameter names come from the argument when it is non-empty, otherwise from the
    /// MetaParameterNames JSON. Malformed JSON yields no names, which skips the value check.
    /// </summary>
    public static void EnsureCloudApiSendReady(
        IReadOnlyDictionary<string, string>? metadata,
        IReadOnlyDictionary<string, object>? variables = null,
        IReadOnlyList<string>? parameterNames = null)
    {
        // An empty dictionary is rejected the same way as null.
        if (metadata is null || metadata.Count == 0)
        {
            throw new InvalidOperationException(MissingMetadataMessage);
        }

        if (!metadata.TryGetValue("MetaTemplateName", out var metaName) || string.IsNullOrWhiteSpace(metaName))
        {
            throw new InvalidOperationException(MissingMetaNameMessage);
        }

        // Status is compared as text, ignoring case, against the enum member name, because
        // BuildCloudApiOutboundMetadata stores it with ToString.
        if (!metadata.TryGetValue("WhatsAppApprovalStatus", out var status)
            || !string.Equals(status, nameof(WhatsAppApprovalStatus.Approved), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(NotApprovedMessage);
        }

        var names = parameterNames is { Count: > 0 }
            ? parameterNames
            : DeserializeParameterNames(metadata.TryGetValue("MetaParameterNames", out var namesJson) ? namesJson : null);

        // A template without parameters is ready once its name and approval pass.
        if (names.Count == 0)
        {
            return;
        }

        if (variables is { } vars)
        {
            // The copy makes the lookup case-insensitive whatever comparer the caller used. Keys
            // that differ only in case make this constructor throw ArgumentException.
            var lookup = new Dictionary<string, object?>(vars.ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                // A null value, or one whose ToString is blank, counts as missing. The first
                // missing name in list order is reported.
                if (lookup.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value?.ToString()))
                {
                    continue;
                }

                throw new InvalidOperationException(MissingParameterMessage(name));
            }

            return;
        }

        // Without variables, values are checked by position against the stored JSON. For example,
        // names [A, B] with values ["x"] throws for B.
        var values = ParseTemplateParameterValues(metadata);
        for (var i = 0; i < names.Count; i++)
        {
            var value = i < values.Count ? values[i] : null;
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(MissingParameterMessage(names[i]));
            }
        }
    }

    public static string MissingParameterMessage(string name) =>
        $"WhatsApp API template parameter '{name}' has no value.";

    /// <summary>
    /// Returns one string per name in the same order, so index i fills {{i+1}}. An unknown name or
    /// a null value becomes "" rather than failing. For example, names [CustomerName, DueDate] with
    /// {customername: "A"} gives ["A", ""].
    /// </summary>
    public static IReadOnlyList<string> MapParameterValues(
        IReadOnlyList<string> parameterNames,
        IReadOnlyDictionary<string, object> variables)
    {
        ArgumentNullException.ThrowIfNull(parameterNames);
        ArgumentNullException.ThrowIfNull(variables);

        if (parameterNames.Count == 0)
        {
            return [];
        }

        var lookup = new Dictionary<string, object?>(variables.ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.OrdinalIgnoreCase);
        return parameterNames.Select(name => lookup.TryGetValue(name, out var value) ? value?.ToString() ?? string.Empty : string.Empty)
            .ToList();
    }

    /// <summary>
    /// RequireApprovedTemplate, status and language (default "en") are always written. The name is
    /// written trimmed and only when non-blank, so its absence later triggers
    /// MissingMetaNameMessage. The parameter keys are written only when names exist.
    /// </summary>
    public static Dictionary<string, string> BuildCloudApiOutboundMetadata(
        string? metaTemplateName,
        WhatsAppApprovalStatus approvalStatus,
        string? language,
        IReadOnlyList<string> parameterNames,
        IReadOnlyDictionary<string, object> variables)
    {
        ArgumentNullException.ThrowIfNull(parameterNames);
        ArgumentNullException.ThrowIfNull(variables);

        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RequireApprovedTemplate"] = "true",
            ["WhatsAppApprovalStatus"] = approvalStatus.ToString(),
            ["MetaLanguage"] = string.IsNullOrWhiteSpace(language) ? "en" : language,
        };

        if (!string.IsNullOrWhiteSpace(metaTemplateName))
        {
            metadata["MetaTemplateName"] = metaTemplateName.Trim();
        }

        if (parameterNames.Count > 0)
        {
            metadata["MetaParameterNames"] = SerializeParameterNames(parameterNames);
            metadata["TemplateParametersJson"] = JsonSerializer.Serialize(MapParameterValues(parameterNames, variables));
        }

        return metadata;
    }

    /// <summary>
    /// Resolves positional parameter names from stored JSON, or by converting {{Name}} placeholders in rendered content.
    /// </summary>
    public static Dictionary<string, string> BuildCloudApiOutboundMetadata(
        string? metaTemplateName,
        WhatsAppApprovalStatus approvalStatus,
        string? metaLanguage,
        string? fallbackLanguage,
        string? metaParameterNamesJson,
        IReadOnlyDictionary<string, object> variables,
        params string?[] contents)
    {
        // Language precedence: metaLanguage, then fallbackLanguage, then "en".
        var language = !string.IsNullOrWhiteSpace(metaLanguage)
            ? metaLanguage
            : string.IsNullOrWhiteSpace(fallbackLanguage) ? "en" : fallbackLanguage;

        var names = ResolveParameterNames(metaParameterNamesJson, contents);
        return BuildCloudApiOutboundMetadata(metaTemplateName, approvalStatus, language, names, variables);
    }

    /// <summary>
    /// Stored JSON names win. Otherwise the first non-blank content that yields any placeholder
    /// decides, and later contents are ignored. For example, [null, "Hi {{Name}}"] gives ["Name"].
    /// </summary>
    public static IReadOnlyList<string> ResolveParameterNames(string? metaParameterNamesJson, params string?[] contents)
    {
        var fromJson = DeserializeParameterNames(metaParameterNamesJson);
        if (fromJson.Count > 0)
        {
            return fromJson;
        }

        foreach (var content in contents)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            var (_, names) = ToMetaBody(content);
            if (names.Count > 0)
            {
                return names;
            }
        }

        return [];
    }

    /// <summary>
    /// Numbers names by first appearance and reuses the number for repeats. The comparison is
    /// ordinal, so {{name}} and {{Name}} get different numbers. For example, "Hi {{Name}}, due
    /// {{DueDate}}, {{Name}}" becomes "Hi {{1}}, due {{2}}, {{1}}" with names [Name, DueDate]. Text
    /// that does not match the pattern, such as {{1}}, is left as is.
    /// </summary>
    public static (string Body, IReadOnlyList<string> Names) ToMetaBody(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        var names = new List<string>();
        var body = PlaceholderRegex().Replace(content, match =>
        {
            var name = match.Groups[1].Value;
            var index = names.FindIndex(existing => string.Equals(existing, name, StringComparison.Ordinal));
            if (index < 0)
            {
                names.Add(name);
                index = names.Count - 1;
            }

            // Each doubled brace is a literal brace in the interpolated string, so index 0
            // produces "{{1}}".
            return $"{{{{{index + 1}}}}}";
        });

        return (body, names);
    }

    public static string SerializeParameterNames(IReadOnlyList<string> names) =>
        JsonSerializer.Serialize(names);

    /// <summary>
    /// Blank input, the JSON literal null, or anything that is not a JSON string array yields an
    /// empty list, letting callers fall back instead of failing.
    /// </summary>
    public static IReadOnlyList<string> DeserializeParameterNames(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Generates a Meta-safe template id: lowercase letters, digits, and underscores.
    /// </summary>
    public static string ToMetaTemplateName(string value)
    {
        // Every character that char.IsLetterOrDigit rejects, including spaces, hyphens and
        // underscores, becomes '_'. Non-ASCII letters are kept.
        var slug = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '_')
            .ToArray());
        // Collapses runs of underscores, so "Due  Date - Notice" goes from "due__date___notice" to
        // "due_date_notice".
        while (slug.Contains("__", StringComparison.Ordinal))
        {
            slug = slug.Replace("__", "_", StringComparison.Ordinal);
        }

        slug = slug.Trim('_');
        if (!string.IsNullOrWhiteSpace(slug))
        {
            return slug;
        }

        // Used when no letter or digit survives, for example "!!!". "template_" is 9 characters
        // plus the first 15 hex digits of a new GUID, 24 in all, and it differs on every call.
        return $"template_{Guid.NewGuid():N}"[..24];
    }

    /// <summary>
    /// Applies the same tolerant parsing as DeserializeParameterNames, but to the
    /// TemplateParametersJson entry. A missing key or bad JSON gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ParseTemplateParameterValues(
        IReadOnlyDictionary<string, string> metadata)
    {
        if (!metadata.TryGetValue("TemplateParametersJson", out var json) || string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Identifier-like names match, inner spaces included, so a file header such as {{Due Date}}
    /// is numbered like any other; spaces around the name are not part of it.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z_][A-Za-z0-9_ ]*?)\s*\}\}", RegexOptions.Compiled)]
    private static partial Regex PlaceholderRegex();
}
