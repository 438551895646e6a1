namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// One spreadsheet row after mapping and validation, as the preview shows it and apply writes it.
/// </summary>
public sealed class LicImportRow
{
    /// <summary>
    /// The row number the user sees in Excel, header row included.
    /// </summary>
    public int RowNumber { get; init; }

    public LicImportRowAction Action { get; init; }

    /// <summary>
    /// Validity follows the error message, not the action, so counts by action and by validity are
    /// independent.
    /// </summary>
    public bool IsValid => string.IsNullOrWhiteSpace(ErrorMessage);

    public string? ErrorMessage { get; init; }
    public string? PolicyNumber { get; init; }
    public string? CustomerName { get; init; }
    public string? MobileNumber { get; init; }
    public string? Email { get; init; }
    public string? Title { get; init; }
    public decimal? Amount { get; init; }
    public DateOnly? RenewingOn { get; init; }

    /// <summary>
    /// The renewing-on text as typed, kept for error rows whose date did not parse.
    /// </summary>
    public string? RawRenewingOn { get; init; }

    public DateOnly? PolicyStartDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public string? PaymentFrequency { get; init; }
    public string? PolicyStatus { get; init; }
    public string? AgentReference { get; init; }
    public bool Paid { get; init; }
}

/// <summary>
/// Counts of an apply run; Errors holds one line per failed row.
/// </summary>
public sealed class LicImportApplyResult
{
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Failed { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = [];
}
