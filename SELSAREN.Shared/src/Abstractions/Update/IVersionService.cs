/*
 * Current and minimum version strings; no comparison between them is declared.
 */
namespace SELSAREN.Shared.Abstractions.Update;

public interface IVersionService
{
    string CurrentVersion { get; }

    string MinimumVersion { get; }
}
