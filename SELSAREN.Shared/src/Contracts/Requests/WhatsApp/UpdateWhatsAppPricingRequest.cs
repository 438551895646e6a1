/*
 * Sets utility and marketing rates, each validated between 0 and 999999 inclusive, with a currency
 * code of up to 8 characters that defaults to "INR".
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.WhatsApp;

public record UpdateWhatsAppPricingRequest
{
    [Required]
    [Range(typeof(decimal), "0", "999999")]
    public decimal UtilityRateInr { get; init; }

    [Required]
    [Range(typeof(decimal), "0", "999999")]
    public decimal MarketingRateInr { get; init; }

    [Required]
    [MaxLength(8)]
    public string Currency { get; init; } = "INR";
}
