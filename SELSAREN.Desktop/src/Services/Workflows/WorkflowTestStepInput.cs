namespace SELSAREN.Desktop.Services.Workflows;

/// <summary>
/// Minimal step shape for workflow test dispatch.
/// </summary>
public sealed class WorkflowTestStepInput
{
    /// <summary>
    /// Identifies the step in the correlation id and in send-failure logs.
    /// </summary>
    public required Guid StepId { get; init; }
    public required int Sequence { get; init; }
    public string? Name { get; init; }
    /// <summary>
    /// Treated as the provider name when sending; must be non-blank or the send fails validation.
    /// </summary>
    public required string ActionType { get; init; }
    public string? TemplateContent { get; init; }
    /// <summary>
    /// Only read for the "WhatsAppApi" provider, where it must point to an existing template.
    /// </summary>
    public Guid? TemplateId { get; init; }
}
