/*
 * Carries the input for writing a LIC work item. Members marked required must be set in every
 * object initializer, while the rest may stay null or keep their defaults.
 */
namespace SELSAREN.Desktop.Services.WorkItems;

public sealed class UpsertLicWorkItemRequest
{
    public required Guid CustomerId { get; init; }
    public required string ReferenceNumber { get; init; }
    public string? FilingTypeCode { get; init; }
    public required string Title { get; init; }
    public decimal? Amount { get; init; }
    public required DateOnly NextDueDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public string ModuleType { get; init; } = "LIC";
    public string? PaymentFrequency { get; init; }
    public string? PolicyStatus { get; init; }
    public DateOnly? PolicyStartDate { get; init; }
    public string? AgentReference { get; init; }
    /// <summary>
    /// Unlike the detail record's WorkflowDefinitionId, this one may be left null.
    /// </summary>
    public Guid? WorkflowDefinitionId { get; init; }
    public bool TriggerFirstStepImmediately { get; init; }
    public int? DayOfMonth { get; init; }
    public string? WhatsAppGroupId { get; init; }
}
