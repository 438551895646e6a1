/*
 * Carries the code, WabaId, phone number id and PIN that complete an embedded signup, each
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.WhatsApp;

public sealed record CompleteWhatsAppEmbeddedSignupRequest
{
    [Required]
    [MaxLength(2048)]
    public string Code { get; init; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string WabaId { get; init; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string PhoneNumberId { get; init; } = string.Empty;

    /// <summary>
    /// The pattern is anchored at both ends, so exactly six digits pass; "12345" or "1234567" fail.
    /// </summary>
    [Required]
    [RegularExpression("^\\d{6}$")]
    public string Pin { get; init; } = string.Empty;
}
