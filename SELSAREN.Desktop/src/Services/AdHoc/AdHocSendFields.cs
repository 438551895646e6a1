/*
 * Holds the string keys for the fields an ad hoc send works with, from mobile number and customer
 * name to policy dates and status. Each constant's value equals its own name, so these keys match
 * nameof spellings.
 */
namespace SELSAREN.Desktop.Services.AdHoc;

public static class AdHocSendFields
{
    public const string MobileNumber = "MobileNumber";
    public const string CustomerName = "CustomerName";
    public const string Email = "Email";
    public const string PolicyNumber = "PolicyNumber";
    public const string Title = "Title";
    public const string Amount = "Amount";
    public const string DueDate = "DueDate";
    public const string PolicyStartDate = "PolicyStartDate";
    public const string EndDate = "EndDate";
    public const string PaymentFrequency = "PaymentFrequency";
    public const string PolicyStatus = "PolicyStatus";
    public const string AgentReference = "AgentReference";
}
