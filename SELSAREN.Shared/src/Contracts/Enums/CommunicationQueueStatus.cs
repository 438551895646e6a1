/*
 * Communication queue states, from Pending (1) to Cancelled (5).
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum CommunicationQueueStatus
{
    Pending = 1,
    Processing = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5
}
