/*
 * Describes one selectable template. Content is its first non-blank main message, stored next to
 * the intro text, catalog flag, Meta fields and WhatsApp approval status.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.AdHoc;

public sealed class AdHocTemplateOption
{
    public Guid TemplateId { get; init; }

    public string Name { get; init; } = string.Empty;

    public IReadOnlyList<string> MainMessages { get; init; } = Array.Empty<string>();

    public string Content =>
        MainMessages.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message)) ?? string.Empty;

    public string IntroContent { get; init; } = string.Empty;

    public bool IsCatalogTemplate { get; init; }

    public string? MetaTemplateName { get; init; }

    public string? MetaLanguage { get; init; }

    public string? MetaParameterNames { get; init; }

    public WhatsAppApprovalStatus? WhatsAppApprovalStatus { get; init; }
}
