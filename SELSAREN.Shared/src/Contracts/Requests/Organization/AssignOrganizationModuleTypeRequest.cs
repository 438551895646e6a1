/*
 * Request body naming one module type to assign to an organization, capped at 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.Organization
{
    public record AssignOrganizationModuleTypeRequest
    {
        [Required]
        [MaxLength(50)]
        public string ModuleType { get; init; } = string.Empty;
    }
}
