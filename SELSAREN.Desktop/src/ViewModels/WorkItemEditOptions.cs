/*
 * Plain option records with init-only properties: a customer choice by Id, a filing type by Code
 * with optional defaults for payment frequency, day of month and month, and a workflow that may
 * name a filing type code and carry a default flag.
 */
namespace SELSAREN.Desktop.ViewModels;

public sealed class WorkItemCustomerOption
{
    public Guid Id { get; init; }

    public string Display { get; init; } = string.Empty;
}

public sealed class WorkItemFilingTypeOption
{
    public string Code { get; init; } = string.Empty;

    public string Display { get; init; } = string.Empty;

    public string? DefaultPaymentFrequency { get; init; }

    public int? DefaultDayOfMonth { get; init; }

    public int? DefaultMonth { get; init; }
}

public sealed class WorkItemWorkflowOption
{
    public Guid Id { get; init; }

    public string Display { get; init; } = string.Empty;

    public string? FilingTypeCode { get; init; }

    public bool IsDefault { get; init; }
}
