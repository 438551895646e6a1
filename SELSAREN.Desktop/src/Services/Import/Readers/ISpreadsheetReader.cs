/*
 * Checks whether a path can be read and reads it into a SpreadsheetTable.
 */
namespace SELSAREN.Desktop.Services.Import.Readers;

public interface ISpreadsheetReader
{
    bool CanRead(string filePath);
    Task<SpreadsheetTable> ReadAsync(string filePath, CancellationToken cancellationToken = default);
}
