/*
 * Builds a path of root, a month-year folder from the received time, a client folder and a file
 * name, with the client and file names cut down to letters, digits, spaces, hyphens, dots and
 * underscores.
 */
using System.Globalization;

namespace SELSAREN.Desktop.Services.Documents;

public static class DocumentPathBuilder
{
    public static string Build(string root, string clientName, DateTime receivedLocal, string fileName)
    {
        string safeClient = Sanitize(clientName, "Unknown client");
        string safeFile = Sanitize(Path.GetFileName(fileName), "document");
        return Path.Combine(
            root,
            receivedLocal.ToString("MM_yyyy", CultureInfo.InvariantCulture),
            safeClient,
            safeFile);
    }

    private static string Sanitize(string value, string fallback)
    {
        var cleaned = new string(value.Trim()
            .Where(character => char.IsLetterOrDigit(character) || character is ' ' or '-' or '.' or '_')
            .ToArray());
        // Collapses runs of spaces, so "Acme   Ltd" becomes "Acme Ltd"; if nothing is left, the
        // fallback is used.
        cleaned = string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }
}
