/*
 * Keeps watch-folder settings for automatic imports per LicImportMode, readable for one mode or
 * for all. Enabling needs the folder, a file extension, headers and column overrides. A mode can
 * also be stopped, resumed, pointed at another folder, and marked with a processed file name and
 * its time.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Import;

public interface IImportWatchSettingsService
{
    Task<ImportWatchSettingsDto> GetAsync(LicImportMode mode, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ImportWatchSettingsDto>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<Result> EnableAutoImportAsync(
        LicImportMode mode,
        string watchFolderPath,
        string fileExtension,
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<string, string> columnOverrides,
        CancellationToken cancellationToken = default);

    Task StopAutoImportAsync(LicImportMode mode, CancellationToken cancellationToken = default);

    Task<Result> ResumeAutoImportAsync(
        LicImportMode mode,
        CancellationToken cancellationToken = default);

    Task<Result> UpdateWatchFolderAsync(
        LicImportMode mode,
        string watchFolderPath,
        CancellationToken cancellationToken = default);

    Task MarkProcessedAsync(
        LicImportMode mode,
        string fileName,
        DateTimeOffset processedUtc,
        CancellationToken cancellationToken = default);
}
