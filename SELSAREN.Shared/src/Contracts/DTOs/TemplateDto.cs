using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// A message template in the platform catalogue. Id is a Guid in text, as the sync parses it; the
/// Meta fields carry its WhatsApp approval state between machines.
/// </summary>
public record TemplateDto
{
    public string Id { get; init; } = string.Empty;
    public string? ModuleType { get; init; }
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
    public IReadOnlyList<TemplateChannelDto> Channels { get; init; } = [];
}

/// <summary>
/// One channel a template may go out on; only active ones count when the sync picks its channel.
/// </summary>
public record TemplateChannelDto
{
    public CommunicationProvider Channel { get; init; }
    public bool IsActive { get; init; } = true;
}
