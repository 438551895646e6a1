/*
 * Immutable update manifest telling whether an update exists and whether it is forced, plus
 * version details, download locations, package hash and size, and release notes.
 */
using System;
using SELSAREN.Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace SELSAREN.Shared.Contracts.Responses.Version;

public record UpdateManifestResponse
{
    public bool IsUpdateAvailable { get; init; }

    public bool IsForced { get; init; }

    public string? CurrentVersion { get; init; }

    public string? TargetVersion { get; init; }

    public string? TargetVersionId { get; init; }

    public string? Channel { get; init; }

    public string? PackageFeedUrl { get; init; }

    public string? DownloadUrl { get; init; }

    /// <summary>
    /// SHA-512 digest of the package, held as a string.
    /// </summary>
    public string? PackageSha512 { get; init; }

    public long? PackageSizeBytes { get; init; }

    public string? MinimumSupportedVersion { get; init; }

    public string? ReleaseNotes { get; init; }
}
