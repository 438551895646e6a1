/*
 * Outcome of a communication log entry: succeeded (1) or failed (2).
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum CommunicationLogStatus
{
    Succeeded = 1,
    Failed = 2
}
