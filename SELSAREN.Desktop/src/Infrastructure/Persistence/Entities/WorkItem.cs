/*
 * Entity for a customer's tracked item in a module. Required Guid keys tie it to one Customer and
 * one WorkflowDefinition, and it has an optional recurrence rule, its workflow instances and its
 * received attachments.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WorkItem
{
    public Guid Id { get; set; }

    public Guid CustomerId { get; set; }

    public string ModuleType { get; set; } = string.Empty;

    public string? FilingTypeCode { get; set; }

    public string Title { get; set; } = string.Empty;

    public string ReferenceNumber { get; set; } = string.Empty;

    public decimal? Amount { get; set; }

    public DateOnly StartDate { get; set; }

    public WorkItemStatus Status { get; set; } = WorkItemStatus.Active;

    /// <summary>
    /// Because this key is non-nullable, EF Core treats the WorkflowDefinition link as required.
    /// The same holds for CustomerId.
    /// </summary>
    public Guid WorkflowDefinitionId { get; set; }

    public string? Metadata { get; set; }

    public string? WhatsAppGroupId { get; set; }

    public Customer? Customer { get; set; }

    public WorkflowDefinition? WorkflowDefinition { get; set; }

    /// <summary>
    /// One-to-one link with RecurrenceRule, whose WorkItemId holds the foreign key.
    /// </summary>
    public RecurrenceRule? RecurrenceRule { get; set; }

    public ICollection<WorkflowInstance> Instances { get; set; } = new List<WorkflowInstance>();

    public ICollection<WorkItemAttachment> Attachments { get; set; } = new List<WorkItemAttachment>();
}
