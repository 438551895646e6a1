using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Mirrors server data locally; local catalog reads depend on a successful sync.
/// </summary>
public interface ICatalogSyncService
{
    /// <summary>
    /// Pulls the workflow + filing-type catalog from the server and mirrors it into local SQLite.
    /// </summary>
    Task<Result> SyncAsync(CancellationToken cancellationToken = default);
}
