using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Shared.Contracts.Requests.FilingType;

/// <summary>
/// Request for creating a new filing type.
/// </summary>
public record CreateFilingTypeRequest
{
    /// <summary>
    /// Gets or sets the unique code identifier for the filing type.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the display name of the filing type.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the description of the filing type.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets or sets the sort order for display purposes.
    /// </summary>
    public int SortOrder { get; init; }

    /// <summary>
    /// Gets or sets whether the filing type is active.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Gets or sets the default payment frequency.
    /// </summary>
    public string? DefaultPaymentFrequency { get; init; }

    /// <summary>
    /// Gets or sets the default month for annual filings (1-12).
    /// </summary>
    public int? DefaultMonth { get; init; }

    /// <summary>
    /// Gets or sets the default day of month for filings (1-31).
    /// </summary>
    public int? DefaultDayOfMonth { get; init; }
}
