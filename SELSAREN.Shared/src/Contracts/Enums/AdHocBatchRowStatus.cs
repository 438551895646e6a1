/*
 * Per-row states of an ad hoc batch send, including intro sent and skipped states.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum AdHocBatchRowStatus
{
    Pending = 1,
    Sending = 2,
    Sent = 3,
    Failed = 4,
    Cancelled = 5,
    IntroSent = 6,
    IntroSkipped = 7
}
