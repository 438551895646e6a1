/*
 * Request body for creating an organization, with a required name and slug, an optional module
 * type, and a length cap on each.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Organization
{
    public record CreateOrganizationRequest
    {
        [Required, MaxLength(200)]
        public string Name { get; init; } = string.Empty;
        [Required, MaxLength(100)]
        public string Slug { get; init; } = string.Empty;
        [MaxLength(50)]
        public string? ModuleType { get; init; }
    }
}
