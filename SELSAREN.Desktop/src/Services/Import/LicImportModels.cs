/*
 * Defines the import field keys, the two import modes Master and Renewal, and the row action
 * values None through Error. The field keys match AdHocSendFields, except that RenewingOn stands
 * in place of DueDate and Paid is added.
 */
namespace SELSAREN.Desktop.Services.Import;

public static class LicImportFields
{
    public const string CustomerName = "CustomerName";
    public const string MobileNumber = "MobileNumber";
    public const string Email = "Email";
    public const string PolicyNumber = "PolicyNumber";
    public const string Title = "Title";
    public const string Amount = "Amount";
    public const string RenewingOn = "RenewingOn";
    public const string PolicyStartDate = "PolicyStartDate";
    public const string EndDate = "EndDate";
    public const string PaymentFrequency = "PaymentFrequency";
    public const string PolicyStatus = "PolicyStatus";
    public const string AgentReference = "AgentReference";
    public const string Paid = "Paid";
}

public enum LicImportMode
{
    Master = 1,
    Renewal = 2
}

public enum LicImportRowAction
{
    None = 0,
    Create = 1,
    Update = 2,
    Skip = 3,
    Error = 4
}
