namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// A sheet as plain text, whatever the file type, so mapping and validation work the same for CSV
/// and Excel. Every row has one value per header.
/// </summary>
public sealed class SpreadsheetTable
{
    public required IReadOnlyList<string> Headers { get; init; }

    public required IReadOnlyList<IReadOnlyList<string>> Rows { get; init; }
}
