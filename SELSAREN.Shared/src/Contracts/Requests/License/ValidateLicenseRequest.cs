using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.License
{
    /// <summary>
    /// Request payload for validating a previously issued license key on a specific device.
    /// </summary>
    public record ValidateLicenseRequest
    {
        /// <summary>
        /// Gets the issued license key to validate.
        /// </summary>
        [Required]
        [MaxLength(256)]
        public string LicenseKey { get; init; } = string.Empty;

        /// <summary>
        /// Gets the device identifier of the requesting machine.
        /// </summary>
        public string? DeviceId { get; init; }
    }
}
