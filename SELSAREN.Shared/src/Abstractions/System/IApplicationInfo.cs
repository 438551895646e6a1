/*
 * Read-only application name, version and build number, all strings.
 */
namespace SELSAREN.Shared.Abstractions.System;

public interface IApplicationInfo
{
    string ApplicationName { get; }

    string Version { get; }

    string BuildNumber { get; }
}
