/*
 * Defines string keys whose values equal their own constant names, and collects all sixteen into
 * one ordered list.
 */
namespace SELSAREN.Shared.Contracts.Constants;

public static class ModuleUiFieldKeys
{
    /// <summary>
    /// nameof ties each value to its identifier, so renaming a constant also changes the key string
    /// it produces.
    /// </summary>
    public const string WorkItemPlural = nameof(WorkItemPlural);
    public const string WorkItemSingular = nameof(WorkItemSingular);
    public const string CustomerName = nameof(CustomerName);
    public const string MobileNumber = nameof(MobileNumber);
    public const string Email = nameof(Email);
    public const string ReferenceNumber = nameof(ReferenceNumber);
    public const string Title = nameof(Title);
    public const string Amount = nameof(Amount);
    public const string StartDate = nameof(StartDate);
    public const string EndDate = nameof(EndDate);
    public const string Status = nameof(Status);
    public const string PolicyStartDate = nameof(PolicyStartDate);
    public const string PaymentFrequency = nameof(PaymentFrequency);
    public const string PolicyStatus = nameof(PolicyStatus);
    public const string AgentReference = nameof(AgentReference);
    public const string WorkflowDefinition = nameof(WorkflowDefinition);

    /// <summary>
    /// This is a fixed-order list rather than a set, so callers enumerate keys in exactly this
    /// order; a new constant must also be added here to appear in it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        WorkItemPlural,
        WorkItemSingular,
        CustomerName,
        MobileNumber,
        Email,
        ReferenceNumber,
        Title,
        Amount,
        StartDate,
        EndDate,
        Status,
        PolicyStartDate,
        PaymentFrequency,
        PolicyStatus,
        AgentReference,
        WorkflowDefinition
    ];
}
