/*
 * Registers a connection from two required ids, a WabaId and a phone number id, each capped at 64
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.WhatsApp;

public sealed record RegisterWhatsAppConnectionRequest
{
    [Required]
    [MaxLength(64)]
    public string WabaId { get; init; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string PhoneNumberId { get; init; } = string.Empty;
}
