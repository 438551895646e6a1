/*
 * Holds the values a workflow test renders and sends with, all kept as editable strings.
 * CreateDefaults picks a set of values by module type, and Clone gives a separate copy that can be
 * edited without changing its source. PolicyNumber and PremiumAmount have no storage of their own:
 * they read and write ReferenceNumber and Amount, so each pair always shows the same value.
 */
namespace SELSAREN.Desktop.Services.Workflows;

public sealed class WorkflowTestSampleData
{
    public string CustomerName { get; set; } = "Sample Customer";
    public string MobileNumber { get; set; } = "9876543210";
    public string Email { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = "POL-TEST-001";
    public string Title { get; set; } = "Sample Plan";
    public string Amount { get; set; } = "12500";
    /// <summary>
    /// Computed from the local date each time an instance is created, so two samples made on
    /// different days carry different due dates.
    /// </summary>
    public string DueDate { get; set; } = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
    public string PaymentFrequency { get; set; } = "Yearly";
    public string PolicyStatus { get; set; } = "Active";
    public string PolicyStartDate { get; set; } = string.Empty;
    public string EndDate { get; set; } = string.Empty;
    public string AgentReference { get; set; } = string.Empty;

    /// <inheritdoc cref="ReferenceNumber"/>
    public string PolicyNumber
    {
        get => ReferenceNumber;
        set => ReferenceNumber = value;
    }

    /// <inheritdoc cref="Amount"/>
    public string PremiumAmount
    {
        get => Amount;
        set => Amount = value;
    }

    public static WorkflowTestSampleData CreateDefaults(string? moduleType = null)
    {
        const string fallback = "LIC";
        // A null or unrecognised module type falls back to "LIC", which has no arm below and so
        // gets the plain defaults, like any normalized type other than the three listed.
        if (!SELSAREN.Shared.Contracts.Constants.ModuleTypes.TryNormalize(moduleType, out var normalizedModule))
        {
            normalizedModule = fallback;
        }

        // Each arm sets only the fields that differ, and the rest keep their initializers; for
        // example, "School" keeps CustomerName "Sample Customer" and the default mobile number.
        return normalizedModule switch
        {
            "CA" => new WorkflowTestSampleData
            {
                CustomerName = "Sample Client",
                ReferenceNumber = "CA-TEST-001",
                Title = "Sample Filing",
                Amount = "5000",
                PaymentFrequency = "Quarterly",
                PolicyStatus = "Open"
            },
            "School" => new WorkflowTestSampleData
            {
                ReferenceNumber = "ADM-TEST-001",
                Title = "Sample Class",
                Amount = "15000",
                PaymentFrequency = "Yearly",
                PolicyStatus = "Active"
            },
            "Doctor" => new WorkflowTestSampleData
            {
                ReferenceNumber = "PAT-TEST-001",
                Title = "Sample Visit",
                Amount = "800",
                PaymentFrequency = "Monthly",
                PolicyStatus = "Active"
            },
            _ => new WorkflowTestSampleData()
        };
    }

    /// <summary>
    /// Copies all twelve stored properties, and the two aliases follow from ReferenceNumber and
    /// Amount.
    /// </summary>
    public WorkflowTestSampleData Clone() =>
        new()
        {
            CustomerName = CustomerName,
            MobileNumber = MobileNumber,
            Email = Email,
            ReferenceNumber = ReferenceNumber,
            Title = Title,
            Amount = Amount,
            DueDate = DueDate,
            PaymentFrequency = PaymentFrequency,
            PolicyStatus = PolicyStatus,
            PolicyStartDate = PolicyStartDate,
            EndDate = EndDate,
            AgentReference = AgentReference
        };
}
