/*
 * Update contract: checking yields an UpdateManifestResponse, downloading by update id yields a
 * string, and verifying a path yields a boolean.
 */
using SELSAREN.Shared.Contracts.Responses.Version;

namespace SELSAREN.Shared.Abstractions.Update;

public interface IUpdateService
{
    Task<UpdateManifestResponse> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default);

    Task<string> DownloadUpdateAsync(
        string updateId,
        CancellationToken cancellationToken = default);

    Task<bool> VerifyUpdateAsync(
        string updatePath,
        CancellationToken cancellationToken = default);
}
