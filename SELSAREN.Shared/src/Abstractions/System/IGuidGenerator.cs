/*
 * Single method that yields a Guid on each call.
 */
namespace SELSAREN.Shared.Abstractions.System;

public interface IGuidGenerator
{
    Guid Generate();
}
