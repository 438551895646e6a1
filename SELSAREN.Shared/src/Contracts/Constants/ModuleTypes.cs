/*
 * Defines the module type codes and maps any casing of a known code back to its canonical
 * spelling.
 */
namespace SELSAREN.Shared.Contracts.Constants;

public static class ModuleTypes
{
    public const string Lic = "LIC";
    public const string Ca = "CA";
    public const string School = "School";
    public const string Doctor = "Doctor";

    public static bool TryNormalize(string? moduleType, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(moduleType))
        {
            return false;
        }

        // Trimming before the case-insensitive compare lets " school " normalize to "School";
        // blank or unknown input returns false with normalized left empty.
        var match = All.FirstOrDefault(
            known => string.Equals(known, moduleType.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return false;
        }

        normalized = match;
        return true;
    }

    /// <summary>
    /// Discards the canonical form and reports only whether normalization succeeded.
    /// </summary>
    public static bool IsKnown(string? moduleType) => TryNormalize(moduleType, out _);

    public static IReadOnlySet<string> All { get; } = new ReadOnlyHashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        Lic,
        Ca,
        School,
        Doctor
    };
}
