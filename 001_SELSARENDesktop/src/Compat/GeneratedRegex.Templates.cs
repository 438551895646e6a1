using System.Text.RegularExpressions;

// The generated regex of WhatsAppTemplateRepositoryService, built by GeneratedRegexCache from its attribute.
namespace SELSAREN.Desktop.Services.Templates
{
    public sealed partial class WhatsAppTemplateRepositoryService
    {
        private static partial Regex PositionalPlaceholderRegex() =>
            GeneratedRegexCache.For(typeof(WhatsAppTemplateRepositoryService), nameof(PositionalPlaceholderRegex));
    }
}
