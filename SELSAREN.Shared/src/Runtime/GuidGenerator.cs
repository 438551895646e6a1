/*
 * Implements IGuidGenerator by returning a new random Guid on every call.
 */
using SELSAREN.Shared.Abstractions.System;

namespace SELSAREN.Shared.Runtime;

public sealed class GuidGenerator : IGuidGenerator
{
    public Guid Generate() => Guid.NewGuid();
}
