/*
 * WhatsApp approval states; Draft is 0, so it is the default value.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum WhatsAppApprovalStatus
{
    Draft = 0,
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Paused = 4,
    NotApplicable = 5
}
