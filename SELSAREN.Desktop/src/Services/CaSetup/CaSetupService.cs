/*
 * Data shapes for setting up CA filings. A filing package groups one filing type, an optional
 * workflow definition and one package per workflow step. Each step package pairs a step override
 * with its template code, name and approval status. New steps arrive as mutable drafts inside a
 * create request that also carries the filing's code, name, default schedule and the workflow's
 * own name and state.
 */
#pragma warning disable CS1591
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Enums;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.CaSetup;

public sealed class CaSetupFilingPackage
{
    public required FilingTypeListItem FilingType { get; init; }
    public WorkflowDefinitionDetail? Workflow { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a package built without steps can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<CaSetupStepPackage> Steps { get; init; } = Array.Empty<CaSetupStepPackage>();
}

public sealed class CaSetupStepPackage
{
    public required WorkflowStepOverrideItem Step { get; init; }
    public string? TemplateCode { get; init; }
    public string? TemplateName { get; init; }
    /// <summary>
    /// Defaults to Draft, so a step built without a template status reports IsTemplateSubmitted as
    /// false.
    /// </summary>
    public WhatsAppApprovalStatus ApprovalStatus { get; init; } = WhatsAppApprovalStatus.Draft;
    /// <summary>
    /// True once a template has been sent for approval, whatever the outcome; Draft and any other
    /// status count as not submitted.
    /// </summary>
    public bool IsTemplateSubmitted => ApprovalStatus is WhatsAppApprovalStatus.Pending or WhatsAppApprovalStatus.Approved or WhatsAppApprovalStatus.Rejected;
}

public sealed class CaSetupNewStepDraft
{
    public string Name { get; set; } = string.Empty;
    public int OffsetDays { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The property is nullable, but it starts as an empty string rather than null.
    /// </summary>
    public string? TemplateContent { get; set; } = string.Empty;
}

public sealed class CreateCaFilingWorkflowRequest
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Both default schedule parts are optional, and null means no default month or day is set.
    /// </summary>
    public int? DefaultMonth { get; init; }
    public int? DefaultDayOfMonth { get; init; }
    /// <summary>
    /// Defaults to "Monthly" when the caller sets no frequency.
    /// </summary>
    public string DefaultPaymentFrequency { get; init; } = "Monthly";
    public bool IsActive { get; init; } = true;
    public required string WorkflowName { get; init; }
    public string? WorkflowDescription { get; init; }
    public bool WorkflowIsActive { get; init; } = true;
    public required IReadOnlyList<CaSetupNewStepDraft> Steps { get; init; }
}
#pragma warning restore CS1591
