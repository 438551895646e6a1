/*
 * Supplies the variable names that templates may use per module type. It builds the matching
 * variable dictionary either from real customer, work item and workflow data or from test sample
 * data. Both builders fill every name in SupportedNames and use "" for absent sources rather than
 * leaving a key out. The alias pairs share one value: PolicyNumber and ReferenceNumber, Filing and
 * Title, PremiumAmount and Amount, RenewingOn and DueDate. An empty value renders as empty text
 * and is reported as missing by the Cloud API readiness check.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Services.Workflows;

namespace SELSAREN.Desktop.Services.Communication;

public static class TemplateVariableBuilder
{
    /// <summary>
    /// Shared head of every module-specific list in GetSupportedNames.
    /// </summary>
    private static readonly IReadOnlyList<string> CommonNames =
    [
        "CustomerName",
        "MobileNumber",
        "Email",
        "ReferenceNumber",
        "DueDate",
        "EndDate",
    ];

    /// <summary>
    /// Complete list, returned when the module type is missing or unrecognised.
    /// </summary>
    public static IReadOnlyList<string> SupportedNames { get; } =
    [
        "CustomerName",
        "MobileNumber",
        "Email",
        "PolicyNumber",
        "ReferenceNumber",
        "Title",
        "Filing",
        "PremiumAmount",
        "Amount",
        "DueDate",
        "RenewingOn",
        "PaymentFrequency",
        "PolicyStatus",
        "PolicyStartDate",
        "EndDate",
        "AgentReference",
    ];

    public static IReadOnlyList<string> GetSupportedNames(string? moduleType)
    {
        // A module type that cannot be normalised gets the full list.
        if (!SELSAREN.Shared.Contracts.Constants.ModuleTypes.TryNormalize(moduleType, out var normalized))
        {
            return SupportedNames;
        }

        // Matching uses the normalised spelling, so only these exact strings select a narrower
        // list, and any other normalised value gets the full list. CA adds only Filing, while
        // School and Doctor have identical lists.
        return normalized switch
        {
            "LIC" =>
            [
                .. CommonNames,
                "Amount",
                "PolicyNumber",
                "PremiumAmount",
                "Title",
                "RenewingOn",
                "PaymentFrequency",
                "PolicyStatus",
                "PolicyStartDate",
                "AgentReference",
            ],
            "CA" =>
            [
                .. CommonNames,
                "Filing",
            ],
            "School" =>
            [
                .. CommonNames,
                "Amount",
                "Title",
                "PaymentFrequency",
                "PolicyStatus",
            ],
            "Doctor" =>
            [
                .. CommonNames,
                "Amount",
                "Title",
                "PaymentFrequency",
                "PolicyStatus",
            ],
            _ => SupportedNames,
        };
    }

    /// <summary>
    /// Fixed text not derived from SupportedNames, so adding a variable means updating both.
    /// </summary>
    public static string EditorHint { get; } =
        "Placeholders: {{CustomerName}}, {{MobileNumber}}, {{Email}}, {{ReferenceNumber}}, {{Title}}, {{Amount}}, {{DueDate}}, {{PaymentFrequency}}, {{PolicyStatus}}, {{PolicyStartDate}}, {{EndDate}}, {{AgentReference}}. Aliases: {{PolicyNumber}}, {{PremiumAmount}}, {{Filing}}, {{RenewingOn}}";

    public static IReadOnlyDictionary<string, object> Build(Customer customer, WorkItem workItem, WorkflowInstance instance)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(workItem);
        ArgumentNullException.ThrowIfNull(instance);

        // Payment frequency, policy status, start date and agent reference come from the work
        // item's JSON metadata, not from its columns.
        var metadata = WorkItemMetadata.FromJson(workItem.Metadata);
        // "0.##" drops trailing zeros and keeps at most two decimals, so 1500.50 gives "1500.5"
        // and 1200 gives "1200". The decimal separator follows the current culture.
        var amount = workItem.Amount?.ToString("0.##") ?? string.Empty;
        // The due date comes from the workflow instance, not the work item, in ISO yyyy-MM-dd.
        var dueDate = instance.DueDate.ToString("yyyy-MM-dd");
        // Empty when the work item has no recurrence rule or the rule has no end date.
        var endDate = workItem.RecurrenceRule?.EndDate?.ToString("yyyy-MM-dd") ?? string.Empty;
        var start = metadata.PolicyStartDate?.ToString("yyyy-MM-dd") ?? string.Empty;

        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CustomerName"] = customer.DisplayName,
            ["MobileNumber"] = customer.MobileNumber,
            ["Email"] = customer.Email ?? string.Empty,
            ["PolicyNumber"] = workItem.ReferenceNumber,
            ["ReferenceNumber"] = workItem.ReferenceNumber,
            ["Title"] = workItem.Title,
            ["Filing"] = workItem.Title,
            ["PremiumAmount"] = amount,
            ["Amount"] = amount,
            ["DueDate"] = dueDate,
            ["RenewingOn"] = dueDate,
            ["PaymentFrequency"] = metadata.PaymentFrequency ?? string.Empty,
            ["PolicyStatus"] = metadata.PolicyStatus ?? string.Empty,
            ["PolicyStartDate"] = start,
            ["EndDate"] = endDate,
            ["AgentReference"] = metadata.AgentReference ?? string.Empty,
        };
    }

    public static IReadOnlyDictionary<string, object> BuildFromSample(WorkflowTestSampleData sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // The fallback applies only when the preferred field is null. A blank Amount gives ""
        // without trying PremiumAmount, and ReferenceNumber and PolicyNumber work the same way.
        var amount = sample.Amount?.Trim() ?? sample.PremiumAmount?.Trim() ?? string.Empty;
        // Sample dates are trimmed but not parsed or reformatted.
        var dueDate = sample.DueDate?.Trim() ?? string.Empty;
        var reference = sample.ReferenceNumber?.Trim() ?? sample.PolicyNumber?.Trim() ?? string.Empty;

        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CustomerName"] = sample.CustomerName?.Trim() ?? string.Empty,
            ["MobileNumber"] = sample.MobileNumber?.Trim() ?? string.Empty,
            ["Email"] = sample.Email?.Trim() ?? string.Empty,
            ["PolicyNumber"] = reference,
            ["ReferenceNumber"] = reference,
            ["Title"] = sample.Title?.Trim() ?? string.Empty,
            ["Filing"] = sample.Title?.Trim() ?? string.Empty,
            ["PremiumAmount"] = amount,
            ["Amount"] = amount,
            ["DueDate"] = dueDate,
            ["RenewingOn"] = dueDate,
            ["PaymentFrequency"] = sample.PaymentFrequency?.Trim() ?? string.Empty,
            ["PolicyStatus"] = sample.PolicyStatus?.Trim() ?? string.Empty,
            ["PolicyStartDate"] = sample.PolicyStartDate?.Trim() ?? string.Empty,
            ["EndDate"] = sample.EndDate?.Trim() ?? string.Empty,
            ["AgentReference"] = sample.AgentReference?.Trim() ?? string.Empty,
        };
    }
}
