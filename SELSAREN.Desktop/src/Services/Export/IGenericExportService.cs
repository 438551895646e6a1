/*
 * Exports data to a file path; the request parameter is optional and nullable.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Export;

public interface IGenericExportService
{
    Task<Result<GenericExportResult>> ExportAsync(
        string filePath,
        GenericExportRequest? request = null,
        CancellationToken cancellationToken = default);
}
