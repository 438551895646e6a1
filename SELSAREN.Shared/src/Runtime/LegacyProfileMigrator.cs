/*
 * Copies legacy SELSAREN profile folders under LocalAppData and My Documents into matching
 * FlowDesk folders, then renames selsaren.desktop.db to flowdesk.desktop.db. Each public method
 * hands source and target pairs to MigrateDataFolder. That method ignores a missing source and
 * copies nothing when the target already has either database name. Otherwise it copies recursively
 * without overwriting existing files. The rename runs after the copy, so it acts on the target.
 */
namespace SELSAREN.Shared.Runtime;

/// <summary>
/// Migrates profile databases and settings from selsaren/SELSAREN folders into FlowDesk during the migration window.
/// </summary>
public static class LegacyProfileMigrator
{
    /// <summary>
    /// Matched case-insensitively and only among the source root's direct children; nested copies
    /// pass null, so deeper App folders are copied.
    /// </summary>
    private static readonly string[] InstallRootSkipDirectories = ["App"];

    /// <summary>
    /// Copies data from selsaren/SELSAREN when the FlowDesk target does not hold a profile database yet.
    /// </summary>
    public static void MigrateLocalAppDataIfNeeded(string? localAppData = null)
    {
        // A caller-supplied root, such as a test folder, replaces the current user's LocalAppData.
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        MigrateDataFolder(
            Path.Combine(localAppData, "SELSAREN"),
            Path.Combine(localAppData, "FlowDesk"),
            InstallRootSkipDirectories);

        // The dev pair passes no skip list, so an App folder there is copied too.
        MigrateDataFolder(
            Path.Combine(localAppData, "SELSAREN-dev"),
            Path.Combine(localAppData, "FlowDesk-dev"),
            skipDirectoryNames: null);
    }

    /// <summary>
    /// Copies profile data from My Documents\selsaren or My Documents\SELSAREN.
    /// </summary>
    public static void MigrateDocumentsIfNeeded()
    {
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Without this check, Path.Combine would yield relative paths like "SELSAREN" resolved
        // against the working directory.
        if (string.IsNullOrWhiteSpace(myDocuments))
        {
            return;
        }

        MigrateDataFolder(
            Path.Combine(myDocuments, "SELSAREN"),
            Path.Combine(myDocuments, "FlowDesk"),
            skipDirectoryNames: null);
    }

    /// <summary>
    /// Runs both LocalAppData and Documents migration passes.
    /// </summary>
    public static void MigrateAllIfNeeded(string? localAppData = null)
    {
        // The two passes use separate folder pairs, so neither depends on the other's outcome.
        MigrateLocalAppDataIfNeeded(localAppData);
        MigrateDocumentsIfNeeded();
    }

    private static void MigrateDataFolder(
        string sourceRoot,
        string targetRoot,
        string[]? skipDirectoryNames)
    {
        if (!Directory.Exists(sourceRoot))
        {
            return;
        }

        // When the target already holds either database name, nothing is copied; only the legacy
        // file name is updated there.
        if (HasProfileDatabase(targetRoot))
        {
            RenameLegacyDatabaseIfNeeded(targetRoot);
            return;
        }

        // A source holding only skipped directories, for example just App, creates no target
        // folder.
        if (!HasMigratableContent(sourceRoot, skipDirectoryNames))
        {
            RenameLegacyDatabaseIfNeeded(sourceRoot);
            return;
        }

        Directory.CreateDirectory(targetRoot);
        // Copy runs before the rename so a copied selsaren.desktop.db is renamed in the target,
        // not the source.
        CopyDirectoryContents(sourceRoot, targetRoot, skipDirectoryNames);
        RenameLegacyDatabaseIfNeeded(targetRoot);
    }

    private static bool HasProfileDatabase(string folder) =>
        File.Exists(Path.Combine(folder, "flowdesk.desktop.db"))
        || File.Exists(Path.Combine(folder, "selsaren.desktop.db"));

    /// <summary>
    /// Known profile files count at once; otherwise any entry that isn't a skipped directory
    /// counts, so a file named App still does.
    /// </summary>
    private static bool HasMigratableContent(string folder, string[]? skipDirectoryNames)
    {
        if (HasProfileDatabase(folder)
            || File.Exists(Path.Combine(folder, "appsettings.local.json"))
            || File.Exists(Path.Combine(folder, "machine.identity")))
        {
            return true;
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            var name = Path.GetFileName(entry);
            if (skipDirectoryNames is { } skip
                && Directory.Exists(entry)
                && skip.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static void CopyDirectoryContents(
        string sourceRoot,
        string targetRoot,
        string[]? skipDirectoryNames)
    {
        // Only the first level is filtered; recursion passes null, so every subdirectory below is
        // copied in full.
        foreach (var directory in Directory.EnumerateDirectories(sourceRoot))
        {
            var name = Path.GetFileName(directory);
            if (skipDirectoryNames is { } skip && skip.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var targetDirectory = Path.Combine(targetRoot, name);
            Directory.CreateDirectory(targetDirectory);
            CopyDirectoryContents(directory, targetDirectory, skipDirectoryNames: null);
        }

        foreach (var file in Directory.EnumerateFiles(sourceRoot))
        {
            var targetFile = Path.Combine(targetRoot, Path.GetFileName(file));
            // Files already in the target are kept as they are; only missing ones are copied.
            if (File.Exists(targetFile))
            {
                continue;
            }

            File.Copy(file, targetFile, overwrite: false);
        }
    }

    private static void RenameLegacyDatabaseIfNeeded(string folder)
    {
        var legacy = Path.Combine(folder, "selsaren.desktop.db");
        var current = Path.Combine(folder, "flowdesk.desktop.db");

        // Renames only when the legacy file exists and the new name is free, so an existing
        // flowdesk.desktop.db is never replaced and repeated runs change nothing.
        if (!File.Exists(legacy) || File.Exists(current))
        {
            return;
        }

        File.Move(legacy, current);
    }
}
