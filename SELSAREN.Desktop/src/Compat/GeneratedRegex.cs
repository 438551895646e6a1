/*
 * Replaces the regex source generator: each partial regex method body asks GeneratedRegexCache for
 * the Regex built from the GeneratedRegexAttribute on that same method. The cache finds the method
 * by reflection on first use and then keeps one Regex per owner type and method name.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// .NET Framework has no regex source generator: the attribute keeps the pattern and options on
    /// the partial method, and GeneratedRegexCache builds and keeps the Regex from them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }

    internal static class GeneratedRegexCache
    {
        /// <summary>
        /// Keyed by type as well as name, since two classes both declare PlaceholderRegex.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), Regex> Cache = new();

        public static Regex For(Type owner, string methodName) =>
            Cache.GetOrAdd((owner, methodName), key =>
            {
                // The owner must declare one static method of this name carrying the attribute;
                // overloads would make GetMethod ambiguous.
                var method = key.Item1.GetMethod(key.Item2, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
                var attribute = method.GetCustomAttribute<GeneratedRegexAttribute>()!;
                return new Regex(attribute.Pattern, attribute.Options);
            });
    }
}

namespace SELSAREN.Desktop.Services.Communication
{
    public sealed partial class TemplateRenderer
    {
        /// <summary>
        /// nameof keeps the cache key in step with the method's name.
        /// </summary>
        private static partial Regex PlaceholderRegex() => GeneratedRegexCache.For(typeof(TemplateRenderer), nameof(PlaceholderRegex));
    }

    public static partial class MetaTemplatePlaceholderMapper
    {
        private static partial Regex PlaceholderRegex() => GeneratedRegexCache.For(typeof(MetaTemplatePlaceholderMapper), nameof(PlaceholderRegex));
    }
}

namespace SELSAREN.Desktop.Services.Templates
{
    public sealed partial class WhatsAppTemplateRepositoryService
    {
        private static partial Regex PositionalPlaceholderRegex() =>
            GeneratedRegexCache.For(typeof(WhatsAppTemplateRepositoryService), nameof(PositionalPlaceholderRegex));
    }
}
