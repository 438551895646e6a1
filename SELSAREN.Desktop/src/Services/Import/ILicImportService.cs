/*
 * Imports spreadsheets either in stages or in one call. InspectAsync looks at a file, and
 * PreviewAsync builds a LicImportPreview for a mode with optional column overrides. ApplyAsync
 * takes that preview back, while ImportAsync accepts the same inputs as PreviewAsync in a single
 * call.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Import;

public interface ILicImportService
{
    Task<Result<LicImportInspectResult>> InspectAsync(string filePath, CancellationToken cancellationToken = default);

    Task<Result<LicImportPreview>> PreviewAsync(
        string filePath,
        LicImportMode mode,
        IReadOnlyDictionary<string, string>? columnOverrides = null,
        CancellationToken cancellationToken = default);

    Task<Result<LicImportApplyResult>> ApplyAsync(LicImportPreview preview, CancellationToken cancellationToken = default);

    Task<Result<LicImportApplyResult>> ImportAsync(
        string filePath,
        LicImportMode mode,
        IReadOnlyDictionary<string, string>? columnOverrides = null,
        CancellationToken cancellationToken = default);
}
