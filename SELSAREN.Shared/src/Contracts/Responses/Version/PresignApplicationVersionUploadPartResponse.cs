/*
 * Immutable pairing of an upload URL with the part number it was issued for.
 */
using System;
using SELSAREN.Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace SELSAREN.Shared.Contracts.Responses.Version;

public record PresignApplicationVersionUploadPartResponse
{
    public string UploadUrl { get; init; } = string.Empty;

    public int PartNumber { get; init; }
}
