/*
 * Entity for a message template with its channel, language, code and content. It also carries
 * Meta-side fields for WhatsApp approval (name, category, language, status, rejection reason,
 * parameter names) and the same source-sync fields as the cache entities.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class Template
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable here, unlike in FilingTypeCache, so a template can exist without a source record
    /// Id.
    /// </summary>
    public Guid? SourcePlatformId { get; set; }

    public int? SourceVersion { get; set; }

    public bool IsLocallyModified { get; set; }

    public DateTimeOffset? LastSyncedUtc { get; set; }

    public string? ModuleType { get; set; }

    public CommunicationProvider Channel { get; set; }

    public string Language { get; set; } = "en";

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public bool IsDeleted { get; set; }

    public string? MetaTemplateName { get; set; }

    /// <summary>
    /// Every new instance starts with the category "UTILITY" and, on the next property, the Meta
    /// language "en".
    /// </summary>
    public string MetaCategory { get; set; } = "UTILITY";

    public string MetaLanguage { get; set; } = "en";

    public WhatsAppApprovalStatus WhatsAppApprovalStatus { get; set; }

    public string? MetaRejectionReason { get; set; }

    public DateTimeOffset? LastSubmittedUtc { get; set; }

    public string? MetaParameterNames { get; set; }

    /// <summary>
    /// Inverse of WorkflowStepDefinition.Template, through that entity's optional TemplateId.
    /// </summary>
    public ICollection<WorkflowStepDefinition> StepDefinitions { get; set; } = new List<WorkflowStepDefinition>();
}
