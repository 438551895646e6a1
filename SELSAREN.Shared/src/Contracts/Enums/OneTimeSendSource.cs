/*
 * Source of a one-time send: Manual (1) or Auto (2).
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum OneTimeSendSource
{
    Manual = 1,
    Auto = 2
}
