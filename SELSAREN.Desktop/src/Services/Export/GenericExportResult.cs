/*
 * Reports the path of a written export file and how many rows it held.
 */
namespace SELSAREN.Desktop.Services.Export;

public sealed class GenericExportResult
{
    public required string FilePath { get; init; }

    public int RowCount { get; init; }
}
