/*
 * Completes an upload by object key and a list of part number and ETag pairs; validation rejects a
 * null or empty list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Version;

public record CompleteApplicationVersionUploadRequest
{
    [Required]
    [MaxLength(1024)]
    public string ObjectKey { get; init; } = string.Empty;

    [Required]
    [MinLength(1)]
    public IReadOnlyList<ApplicationVersionUploadPartETag> Parts { get; init; } = [];
}
