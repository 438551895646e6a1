/*
 * Pairs an ETag of up to 256 characters with a part number that must lie between 1 and 10000
 * inclusive.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Version;

public record ApplicationVersionUploadPartETag
{
    [Range(1, 10000)]
    public int PartNumber { get; init; }

    [Required]
    [MaxLength(256)]
    public string ETag { get; init; } = string.Empty;
}
