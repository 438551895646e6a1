namespace SELSAREN.Desktop.Infrastructure;

/// <summary>
/// Keeps the machine identity in one user-scoped file outside the SQLite DB, so a fresh install
/// reads back the same identity instead of minting a new GUID.
/// Default path: %LocalAppData%\FlowDesk\machine.identity — flat, with no per-kind subfolder,
/// so the identity is one value shared by every channel this user runs.
/// </summary>
public sealed class MachineIdentityStore : IMachineIdentityStore
{
    public const string FileName = "machine.identity";

    /// <summary>Single source of truth for the file location: %LocalAppData%\FlowDesk\machine.identity.</summary>
    public static string GetDefaultFilePath(string? localAppData = null)
    {
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "FlowDesk", FileName);
    }

    public MachineIdentityStore(string? filePath = null)
    {
        FilePath = filePath ?? GetDefaultFilePath();
    }

    public string FilePath { get; }

    /// <summary>The identity file's content, or null when the file is absent or blank. Never throws on a missing file.</summary>
    public string? TryRead()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        // A file with only whitespace reads as absent, so the caller mints or migrates as if no
        // file existed. IO errors other than a missing file still throw.
        var content = File.ReadAllText(FilePath).Trim();
        return string.IsNullOrWhiteSpace(content) ? null : content;
    }

    /// <summary>Overwrites the file with the trimmed value, creating the parent directory.</summary>
    public void Write(string identity)
    {
        // Blank identities are rejected, so an empty file is never written and later read back as
        // "no identity".
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);

        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The value is trimmed on write as well as on read, so the file and the database shadow
        // compare equal ordinally.
        File.WriteAllText(FilePath, identity.Trim());
    }
}
