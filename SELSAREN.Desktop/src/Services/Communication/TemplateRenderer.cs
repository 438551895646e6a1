/*
 * Fills {{key}} placeholders from a value dictionary, matching keys regardless of case and leaving
 * unknown placeholders exactly as written.
 */
using SELSAREN.Shared.Abstractions.Communication;
using System.Text.RegularExpressions;

namespace SELSAREN.Desktop.Services.Communication;

public sealed partial class TemplateRenderer : ITemplateRenderer
{
    public Task<string> RenderAsync(
        string template,
        IReadOnlyDictionary<string, object> values,
        CancellationToken cancellationToken = default) =>
        ReplaceVariablesAsync(template, values, cancellationToken);

    public Task<string> ReplaceVariablesAsync(
        string content,
        IReadOnlyDictionary<string, object> values,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Empty content or an empty value set returns the content untouched, and null content
        // stays null.
        if (string.IsNullOrEmpty(content) || values.Count == 0)
        {
            return Task.FromResult(content);
        }

        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            // Null values render as an empty string.
            lookup[pair.Key] = pair.Value?.ToString() ?? string.Empty;
        }

        var rendered = PlaceholderRegex().Replace(content, match =>
        {
            var key = match.Groups[1].Value.Trim();
            return lookup.TryGetValue(key, out var value) ? value : match.Value;
        });

        return Task.FromResult(rendered);
    }

    /// <summary>
    /// Any characters except '}' count as the key, unlike the mapper's identifier-only pattern. So
    /// {{Due Date}} and {{1}} are both looked up.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([^}]+?)\s*\}\}", RegexOptions.Compiled)]
    private static partial Regex PlaceholderRegex();
}
