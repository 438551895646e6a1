using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.License
{
    /// <summary>
    /// Request payload for activating an existing license key.
    /// </summary>
    public record ActivateLicenseRequest
    {
        /// <summary>
        /// Gets the license key issued for the organization.
        /// </summary>
        [Required]
        [MaxLength(256)]
        public string LicenseKey { get; init; } = string.Empty;

        /// <summary>
        /// Gets the device identifier of the machine requesting activation.
        /// </summary>
        public string? DeviceId { get; init; }

        /// <summary>
        /// Gets the optional organization identifier.
        /// </summary>
        public string? OrganizationId { get; init; }
    }
}
