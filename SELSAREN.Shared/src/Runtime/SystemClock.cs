/*
 * Implements IClock with the machine's real time as UTC, local time with offset, and today's local
 * date.
 */
using SELSAREN.Shared.Abstractions.System;

namespace SELSAREN.Shared.Runtime;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public DateTimeOffset LocalNow => DateTimeOffset.Now;
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
