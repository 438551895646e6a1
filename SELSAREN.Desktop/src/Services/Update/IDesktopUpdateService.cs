/*
 * Declares the desktop update contract: a check that wraps the manifest in a Result, an apply call
 * that takes a manifest, and stored auto-check settings with the last check time.
 */
using SELSAREN.Shared.Abstractions.Update;
using SELSAREN.Shared.Contracts.Responses.Version;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Update;

/// <summary>Extends <see cref="IUpdateService"/> with typed failure reasons and apply orchestration.</summary>
public interface IDesktopUpdateService : IUpdateService
{
    bool CanApplyUpdates { get; }

    UpdateManifestResponse? LastManifest { get; }

    Task<Result<UpdateManifestResponse>> CheckForUpdatesResultAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a manifest as input, so callers pass one obtained from a prior check.
    /// </summary>
    Task<Result> ApplyUpdateAsync(UpdateManifestResponse manifest, CancellationToken cancellationToken = default);

    Task<bool> IsAutoCheckEnabledAsync(CancellationToken cancellationToken = default);

    Task SetAutoCheckEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    Task<DateTimeOffset?> GetLastCheckUtcAsync(CancellationToken cancellationToken = default);
}
