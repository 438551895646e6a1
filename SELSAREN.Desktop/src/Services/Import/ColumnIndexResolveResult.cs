namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// Outcome of matching a file's headers to import fields; a failure carries the message shown to
/// the user instead of a partial column map.
/// </summary>
public sealed class ColumnIndexResolveResult
{
    private ColumnIndexResolveResult(IReadOnlyDictionary<string, int>? columns, string? errorMessage)
    {
        Columns = columns;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess => ErrorMessage is null;

    public string? ErrorMessage { get; }

    /// <summary>
    /// Field name to zero-based column index; null on failure.
    /// </summary>
    public IReadOnlyDictionary<string, int>? Columns { get; }

    public static ColumnIndexResolveResult Success(IReadOnlyDictionary<string, int> columns) => new(columns, null);

    public static ColumnIndexResolveResult Failure(string message) => new(null, message);
}
