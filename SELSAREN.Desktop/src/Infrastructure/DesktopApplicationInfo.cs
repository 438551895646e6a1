/*
 * Reports the application name, a three-part version and a build number, all read from the
 * executing assembly. Version prefers the informational version with any '+' build metadata cut
 * off. It keeps that value only when its first three dot-separated parts parse as integers.
 * Otherwise it falls back to the first three fields of the assembly version, or "1.0.0" when the
 * assembly has none.
 */
using System.Reflection;
using SELSAREN.Shared.Abstractions.System;

namespace SELSAREN.Desktop.Infrastructure;

public sealed class DesktopApplicationInfo : IApplicationInfo
{
    public string ApplicationName => "FlowDesk Desktop";

    public string Version
    {
        get
        {
            var informationalVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                var separator = informationalVersion.IndexOf('+', StringComparison.Ordinal);
                // For "2.4.1+abc123" the cut leaves "2.4.1", which is returned as is; "2.4-beta"
                // splits into only two parts and falls through to the assembly version.
                var withoutMetadata = separator < 0
                    ? informationalVersion
                    : informationalVersion[..separator];
                if (VersionParts.TryParse(withoutMetadata, out var normalized))
                {
                    return normalized;
                }
            }

            return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public string BuildNumber => Assembly.GetExecutingAssembly().GetName().Version?.Revision.ToString() ?? "0";

    private static class VersionParts
    {
        public static bool TryParse(string value, out string normalized)
        {
            normalized = string.Empty;
            var parts = value.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 3)
            {
                return false;
            }

            if (!int.TryParse(parts[0], out _) ||
                !int.TryParse(parts[1], out _) ||
                !int.TryParse(parts[2], out _))
            {
                return false;
            }

            normalized = $"{parts[0]}.{parts[1]}.{parts[2]}";
            return true;
        }
    }
}
