using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Shared.Contracts.Requests.Template;

/// <summary>
/// Creates or updates a platform template; a null Id creates one.
/// </summary>
public record UpsertTemplateRequest
{
    public string? Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Language { get; init; } = "en";
    public string Title { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string? MetaTemplateName { get; init; }
    public string? MetaCategory { get; init; }
    public WhatsAppApprovalStatus WhatsAppApprovalStatus { get; init; }
    public string? MetaRejectionReason { get; init; }
    public DateTime? LastSubmittedUtc { get; init; }
    public string? MetaLanguage { get; init; }
    public string? MetaParameterNames { get; init; }
    public IReadOnlyList<CommunicationProvider> Channels { get; init; } = [];
}
