/*
 * Carries the required object key, at most 1024 characters, of the upload to abort.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Version;

public record AbortApplicationVersionUploadRequest
{
    [Required]
    [MaxLength(1024)]
    public string ObjectKey { get; init; } = string.Empty;
}
