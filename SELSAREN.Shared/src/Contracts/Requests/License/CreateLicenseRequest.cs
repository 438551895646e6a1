using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.License
{
    /// <summary>
    /// Request payload for creating a new license record for an organization.
    /// </summary>
    public record CreateLicenseRequest
    {
        /// <summary>
        /// Gets the organization identifier that will own the new license.
        /// </summary>
        [Required]
        public string OrganizationId { get; init; } = string.Empty;

        /// <summary>
        /// Gets the optional license-plan identifier.
        /// </summary>
        public string? LicensePlanId { get; init; }

        /// <summary>
        /// Gets the optional plan code.
        /// </summary>
        [MaxLength(100)]
        public string? PlanCode { get; init; }

        /// <summary>
        /// Gets the optional expiration timestamp in UTC for the issued license.
        /// </summary>
        public DateTimeOffset? ExpiresAtUtc { get; init; }
    }
}
