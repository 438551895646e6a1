/*
 * Carries the required object key, at most 1024 characters, for a part presign request.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Version;

public record PresignApplicationVersionUploadPartRequest
{
    [Required]
    [MaxLength(1024)]
    public string ObjectKey { get; init; } = string.Empty;
}
