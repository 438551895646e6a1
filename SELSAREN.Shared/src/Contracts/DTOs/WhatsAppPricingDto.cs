/*
 * Holds per-message utility and marketing rates, a currency that defaults to INR, and modification
 * audit fields.
 */
namespace SELSAREN.Shared.Contracts.DTOs;

public record WhatsAppPricingDto
{
    public decimal UtilityRateInr { get; init; }
    public decimal MarketingRateInr { get; init; }
    public string Currency { get; init; } = "INR";
    public DateTimeOffset ModifiedOn { get; init; }
    public Guid? ModifiedBy { get; init; }
}
