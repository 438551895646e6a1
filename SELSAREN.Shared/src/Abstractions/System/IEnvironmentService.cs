/*
 * Environment name as a string plus development, production and testing flags.
 */
namespace SELSAREN.Shared.Abstractions.System;

public interface IEnvironmentService
{
    string ApplicationEnvironment { get; }

    bool IsDevelopment { get; }

    bool IsProduction { get; }

    bool IsTesting { get; }
}
