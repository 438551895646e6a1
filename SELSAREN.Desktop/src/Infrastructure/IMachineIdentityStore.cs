/*
 * Contract for one machine identity string kept at a file path; TryRead may return null.
 */
namespace SELSAREN.Desktop.Infrastructure;

public interface IMachineIdentityStore
{
    string FilePath { get; }

    string? TryRead();

    void Write(string identity);
}
