/*
 * Host operating system, processor architecture and runtime version, all as strings.
 */
namespace SELSAREN.Shared.Abstractions.System;

public interface IPlatformInfo
{
    string OperatingSystem { get; }

    string Architecture { get; }
    string RuntimeVersion { get; }
}
