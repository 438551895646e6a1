/*
 * Holds two read shapes for LIC work items. One is a slim row for lists with status and attachment
 * count. The other is a fuller detail record that adds customer and workflow ids, optional dates,
 * policy fields, recurrence settings and a WhatsApp group id. Unset text members read as empty
 * strings instead of null.
 */
using System.Net.Http.Json;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.WorkItems;

public sealed class LicWorkItemListItem
{
    public Guid Id { get; init; }
    public string ReferenceNumber { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerMobile { get; init; } = string.Empty;
    public string? FilingTypeCode { get; init; }
    public decimal? Amount { get; init; }
    public DateOnly NextDueDate { get; init; }
    public WorkItemStatus Status { get; init; }
    public string WorkflowName { get; init; } = string.Empty;
    public string? PaymentFrequency { get; init; }
    public string? PolicyStatus { get; init; }
    public int AttachmentCount { get; init; }
}

public sealed class LicWorkItemDetail
{
    public Guid Id { get; init; }
    public Guid CustomerId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerMobile { get; init; } = string.Empty;
    public string? FilingTypeCode { get; init; }
    public string ReferenceNumber { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public decimal? Amount { get; init; }
    public DateOnly NextDueDate { get; init; }
    /// <summary>
    /// Unlike NextDueDate, this date and PolicyStartDate are optional and stay null when the item
    /// has no end or policy start.
    /// </summary>
    public DateOnly? EndDate { get; init; }
    public Guid WorkflowDefinitionId { get; init; }
    public string WorkflowName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to LIC when an initializer or deserializer leaves it unset.
    /// </summary>
    public string ModuleType { get; init; } = "LIC";
    public string? PaymentFrequency { get; init; }
    public string? PolicyStatus { get; init; }
    public DateOnly? PolicyStartDate { get; init; }
    public string? AgentReference { get; init; }
    /// <summary>
    /// The recurrence fields are all nullable, so an item without recurrence can leave each of them
    /// empty.
    /// </summary>
    public RecurrenceFrequency? RecurrenceFrequency { get; init; }
    public int? RecurrenceInterval { get; init; }
    public int? DayOfMonth { get; init; }
    public string? WhatsAppGroupId { get; init; }
    public WorkItemStatus Status { get; init; }
}
