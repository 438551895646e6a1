/*
 * Starts a version upload from a required version string and package file name, with an optional
 * channel of up to 32 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Version;

public record InitiateApplicationVersionUploadRequest
{
    [Required]
    [MaxLength(64)]
    public string Version { get; init; } = string.Empty;

    [MaxLength(32)]
    public string? Channel { get; init; }

    [Required]
    [MaxLength(256)]
    public string PackageFileName { get; init; } = string.Empty;
}
