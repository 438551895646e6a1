/*
 * Downloads a manifest from a URI string and returns it as a string.
 */
namespace SELSAREN.Shared.Abstractions.Update;

public interface IManifestDownloader
{
    Task<string> DownloadManifestAsync(
        string manifestUri,
        CancellationToken cancellationToken = default);
}
