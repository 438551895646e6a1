/*
 * Source of the current UTC and local time and of today's date.
 */
namespace SELSAREN.Shared.Abstractions.System;

public interface IClock
{
    DateTimeOffset UtcNow { get; }

    DateTimeOffset LocalNow { get; }

    DateOnly Today { get; }
}
