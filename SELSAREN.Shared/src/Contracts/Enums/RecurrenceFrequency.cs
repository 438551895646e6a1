/*
 * Recurrence periods from daily to yearly, numbered 1 to 4.
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum RecurrenceFrequency
{
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    Yearly = 4
}
