/*
 * Holds a WhatsApp business account ID, phone number ID and last-modified time.
 */
namespace SELSAREN.Shared.Contracts.DTOs;

public sealed record WhatsAppConnectionDto
{
    public string WabaId { get; init; } = string.Empty;
    public string PhoneNumberId { get; init; } = string.Empty;
    public DateTimeOffset ModifiedOn { get; init; }
}
