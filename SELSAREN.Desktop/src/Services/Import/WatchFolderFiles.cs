using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// What Auto Import and Auto Send do alike with a dropped file, kept once so both watch folders
/// wait for, check and move files the same way.
/// </summary>
internal static class WatchFolderFiles
{
    /// <summary>
    /// A file still being copied in cannot be opened exclusively; it is picked up on a later poll.
    /// </summary>
    public static bool IsStillBeingWritten(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// A file belongs to the watch only when it carries every header of the file the watch was set
    /// up with; returns the reason it does not, or null.
    /// </summary>
    public static string? MissingColumns(IEnumerable<string> persistedHeaders, IEnumerable<string> headers)
    {
        var present = new HashSet<string>(headers.Select(header => header.Trim()), StringComparer.OrdinalIgnoreCase);
        var missing = persistedHeaders.Where(header => !string.IsNullOrWhiteSpace(header) && !present.Contains(header.Trim())).ToList();
        return missing.Count == 0 ? null : $"Missing columns: {string.Join(", ", missing)}.";
    }

    /// <summary>
    /// Never overwrites: a name already taken gets a timestamp, as the import screen does. A file
    /// that cannot be moved stays behind; the watch's processed mark keeps it from being taken again.
    /// </summary>
    public static void MoveInto(string path, string folder, ILogger logger)
    {
        var fileName = Path.GetFileName(path);
        try
        {
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, fileName);
            if (File.Exists(destination))
            {
                destination = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(fileName)}");
            }

            File.Move(path, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not move {FileName} to {Folder}.", fileName, folder);
        }
    }
}
