using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Shared.Abstractions.System;
using SELSAREN.Shared.Abstractions.Update;
using SELSAREN.Shared.Contracts.Requests.Version;
using SELSAREN.Shared.Contracts.Responses.Version;
using SELSAREN.Shared.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DesktopApiClient = SELSAREN.Desktop.Services.Api.PlatformApiClient;

namespace SELSAREN.Desktop.Services.Update;

/// <summary>
/// Desktop auto-update service. Queries the version-management API for update
/// availability, downloads the update installer, verifies its SHA-512 hash, and
/// launches it.
/// </summary>
/// <remarks>
/// The check endpoint is POST /api/v1/updates/check. When the API answers with a
/// download URL, <see cref="DownloadUpdateAsync"/> fetches it directly.
/// </remarks>
public sealed class DesktopUpdateService : IDesktopUpdateService, IUpdateService
{
    public const string AutoCheckEnabledKey = "Updates.AutoCheckEnabled";
    public const string LastCheckUtcKey = "Updates.LastCheckUtc";
    public const string DefaultChannel = "stable";
    private const string PlatformClientName = "PlatformApi.Download";

    private readonly DesktopApiClient _apiClient;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IApplicationInfo _applicationInfo;
    private readonly DesktopRuntimeProfile _runtimeProfile;
    private readonly IAppSettingsStore _appSettingsStore;
    private readonly ILogger<DesktopUpdateService> _logger;
    private readonly object _gate = new();

    private UpdateManifestResponse? _lastManifest;
    private string? _lastExpectedSha512;
    private string? _lastPackageFileName;

    public DesktopUpdateService(
        DesktopApiClient apiClient,
        IHttpClientFactory httpClientFactory,
        IApplicationInfo applicationInfo,
        DesktopRuntimeProfile runtimeProfile,
        IAppSettingsStore appSettingsStore,
        ILogger<DesktopUpdateService> logger)
    {
        _apiClient = apiClient;
        _httpClientFactory = httpClientFactory;
        _applicationInfo = applicationInfo;
        _runtimeProfile = runtimeProfile;
        _appSettingsStore = appSettingsStore;
        _logger = logger;
    }

    /// <summary>
    /// Downloads/verification work are safe, but actually launching an update is
    /// only meaningful from an installed build (F5 development runs have nothing
    /// to update).
    /// </summary>
    public bool CanApplyUpdates => _runtimeProfile.Kind == DesktopProfileKind.Installed;

    /// <summary>The most recent successful check result, if any.</summary>
    public UpdateManifestResponse? LastManifest
    {
        get { lock (_gate) { return _lastManifest; } }
    }

    /// <inheritdoc />
    public async Task<UpdateManifestResponse> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var result = await CheckForUpdatesResultAsync(cancellationToken);
        // Surfaces the failure as an exception for callers of the throwing interface;
        // CheckForUpdatesResultAsync is the non-throwing path.
        if (result.IsFailure) throw new InvalidOperationException(result.Error.Message);
        return result.Value!;
    }

    /// <summary>Check for updates without throwing, for bootstrap/UI feedback.</summary>
    public async Task<Result<UpdateManifestResponse>> CheckForUpdatesResultAsync(CancellationToken cancellationToken = default)
    {
        var request = new CheckForUpdateRequest
        {
            CurrentVersion = _applicationInfo.Version,
            Channel = DefaultChannel,
            Platform = "win-x64"
        };

        // On failure nothing is cached and the last-check timestamp is left unchanged, so
        // GetLastCheckUtcAsync only reflects successful checks.
        var result = await _apiClient.PostAsync<CheckForUpdateRequest, UpdateManifestResponse>(
            "/api/v1/updates/check",
            request,
            cancellationToken);

        if (result.IsFailure) return result;

        var manifest = result.Value!;

        // Manifest, expected hash and file name are swapped together under the lock so a
        // concurrent verify never pairs one manifest's hash with another's package.
        lock (_gate)
        {
            _lastManifest = manifest;
            _lastExpectedSha512 = manifest.PackageSha512;
            _lastPackageFileName = Path.GetFileName(manifest.DownloadUrl);
        }

        // Stored in round-trip "O" format so GetLastCheckUtcAsync can parse it back with its
        // offset intact.
        await _appSettingsStore.SetAsync(LastCheckUtcKey, DateTimeOffset.UtcNow.ToString("O"), cancellationToken);
        return Result.Success(manifest);
    }

    /// <summary>
    /// Downloads the package for <paramref name="updateId"/> to the local update
    /// staging folder and returns the local file path.
    /// </summary>
    /// <remarks>
    /// <paramref name="updateId"/> must equal the target version id of the last
    /// successful <see cref="CheckForUpdatesResultAsync"/> manifest (the same id
    /// <see cref="ApplyUpdateAsync"/> receives). A later check is not required.
    /// </remarks>
    public async Task<string> DownloadUpdateAsync(string updateId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);

        UpdateManifestResponse? manifest;
        lock (_gate) manifest = _lastManifest;

        // The cached manifest is reused only when it targets the same version id
        // (case-insensitive) and has a URL; otherwise a fresh check decides.
        if (manifest is null || !string.Equals(manifest.TargetVersionId, updateId, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            // Re-run a check so the manifest is derived from the API rather than
            // being guessed by the caller.
            var result = await CheckForUpdatesResultAsync(cancellationToken);
            if (result.IsFailure) throw new InvalidOperationException(result.Error.Message);
            manifest = result.Value!;

            // Even after a fresh check the API may report a different target or no URL, so the
            // request fails rather than downloading the wrong package.
            if (!string.Equals(manifest.TargetVersionId, updateId, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                throw new InvalidOperationException("No downloadable update package was found for the requested version.");
            }
        }

        var updatesFolder = Path.Combine(_runtimeProfile.DataFolder, "Updates");
        Directory.CreateDirectory(updatesFolder);

        var fileName = Path.GetFileName(manifest.DownloadUrl);
        // A URL ending in "/" yields an empty file name, so the target version supplies one, e.g.
        // FlowDesk.Desktop.Setup-2.4.0.exe.
        if (string.IsNullOrWhiteSpace(fileName)) fileName = $"FlowDesk.Desktop.Setup-{manifest.TargetVersion}.exe";

        var destinationPath = Path.Combine(updatesFolder, fileName);
        // Any earlier file of the same name is removed first so a stale or partial download is
        // never verified or launched.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);

        var client = _httpClientFactory.CreateClient(PlatformClientName);
        // The leading "/" is trimmed so the URL resolves relative to the named client's base
        // address instead of replacing its path.
        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUrl.TrimStart('/'));
        // ResponseHeadersRead streams the body to disk instead of buffering the whole installer in
        // memory.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        using (var destination = File.Create(destinationPath))
        {
            await source.CopyToAsync(destination, cancellationToken);
        }

        // The expected hash is refreshed from the manifest actually downloaded, which may differ
        // from the cache if a re-check ran.
        lock (_gate)
        {
            _lastExpectedSha512 = manifest.PackageSha512;
            _lastPackageFileName = fileName;
        }

        return destinationPath;
    }

    /// <summary>
    /// Verifies <paramref name="updatePath"/> against the expected SHA-512 from
    /// the most recent update manifest.
    /// </summary>
    public async Task<bool> VerifyUpdateAsync(string updatePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(updatePath) || !File.Exists(updatePath)) return false;

        string? expected;
        lock (_gate) expected = _lastExpectedSha512;

        // With no expected hash from the API, verification fails rather than accepting an
        // unchecked file.
        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        using var stream = File.OpenRead(updatePath);
        var hash = await SHA512.HashDataAsync(stream, cancellationToken);
        // ToHexString returns upper-case hex, so the comparison ignores case to match either
        // casing from the API.
        var actual = Convert.ToHexString(hash);

        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Downloads and verifies the update for <paramref name="manifest"/>, then
    /// launches its installer (silently, keeping this instance's desktop
    /// shortcut and autostart if those were enabled).
    /// </summary>
    public async Task<Result> ApplyUpdateAsync(UpdateManifestResponse? manifest, CancellationToken cancellationToken = default)
    {
        // Checked before any download so development runs never fetch or launch an installer.
        if (!CanApplyUpdates)
        {
            return Result.Failure(new Error(
                "updates_disabled_for_profile",
                "Updates can only be applied from an installed desktop build, not from a development (F5) build.",
                ErrorType.Validation));
        }

        if (manifest is null || !manifest.IsUpdateAvailable || string.IsNullOrWhiteSpace(manifest.TargetVersionId))
        {
            return Result.Failure(new Error(
                "update_not_available",
                "There is no update available to apply.",
                ErrorType.Validation));
        }

        string downloadedPath;
        try
        {
            downloadedPath = await DownloadUpdateAsync(manifest.TargetVersionId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download desktop update {Version}.", manifest.TargetVersion);
            return Result.Failure(new Error("update_download_failed", ex.Message, ErrorType.System));
        }

        // A file that fails verification is deleted so it is not kept in the updates folder;
        // deletion errors are ignored because the failure result is returned anyway.
        if (!await VerifyUpdateAsync(downloadedPath, cancellationToken))
        {
            try { File.Delete(downloadedPath); } catch { /* best effort cleanup */ }
            return Result.Failure(new Error(
                "update_hash_mismatch",
                "The downloaded update failed SHA-512 verification and was discarded.",
                ErrorType.Validation));
        }

        // Current shortcut and autostart state are read before launch so the installer can
        // preserve the user's choices.
        var desktopShortcutWanted = DesktopShortcutExists();
        var autoStartWanted = AutoStartEnabled();

        // The installer is passed this process id so it can wait for the app to exit before
        // replacing its files.
        var arguments = $"--silent --wait-for-exit {Environment.ProcessId}";
        if (!desktopShortcutWanted) arguments += " --no-desktop-shortcut";
        if (!autoStartWanted) arguments += " --no-auto-start";

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = downloadedPath,
                Arguments = arguments,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(downloadedPath) ?? _runtimeProfile.DataFolder
            };

            // Success means only that the installer started; this method does not shut the app
            // down.
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch setup for desktop update {Version}.", manifest.TargetVersion);
            return Result.Failure(new Error("update_apply_failed", ex.Message, ErrorType.System));
        }

        return Result.Success();
    }

    /// <summary>Whether the app should auto-check for updates on startup.</summary>
    public async Task<bool> IsAutoCheckEnabledAsync(CancellationToken cancellationToken = default)
    {
        var value = await _appSettingsStore.GetAsync(AutoCheckEnabledKey, cancellationToken);
        // Default to enabled when never configured.
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Toggles auto-update checking, persisted across restarts.</summary>
    public Task SetAutoCheckEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
        => _appSettingsStore.SetAsync(AutoCheckEnabledKey, enabled ? "true" : "false", cancellationToken);

    /// <summary>The last time an update check completed successfully.</summary>
    public async Task<DateTimeOffset?> GetLastCheckUtcAsync(CancellationToken cancellationToken = default)
    {
        var value = await _appSettingsStore.GetAsync(LastCheckUtcKey, cancellationToken);
        // Missing or unparseable stored values yield null rather than throwing.
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    private static bool DesktopShortcutExists()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return File.Exists(Path.Combine(desktop, "FlowDesk Desktop.lnk"));
    }

    private static bool AutoStartEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: false);
        // Autostart counts as enabled when the per-user Run key has a "FlowDesk Desktop" value,
        // whatever its content.
        return runKey?.GetValue("FlowDesk Desktop") is not null;
    }
}
