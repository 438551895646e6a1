/*
 * Records one inbound WhatsApp delivery: its ID, receipt time, account ID and raw JSON payload.
 */
using System.Text.Json;

namespace SELSAREN.Shared.Contracts.DTOs;

public sealed record WhatsAppInboundEnvelopeDto
{
    public Guid Id { get; init; }
    public DateTime ReceivedUtc { get; init; }
    public string WabaId { get; init; } = string.Empty;
    public JsonElement Payload { get; init; }
}
