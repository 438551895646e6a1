using System.Globalization;
using SELSAREN.Desktop.Services.Catalog;

namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// Turns the headers and cells of a practice's own spreadsheet into import fields. Headers are
/// matched by the names agents' and accountants' files commonly use, so most files need no manual
/// mapping; the parsers accept the number and date styles such files carry.
/// </summary>
public sealed class LicColumnMapper
{
    /// <summary>
    /// Matched against trimmed headers ignoring case. Order matters: a header that is an alias of
    /// two fields goes to the one listed first.
    /// </summary>
    private static readonly (string Field, string[] Aliases)[] Aliases =
    [
        (LicImportFields.MobileNumber, ["MobileNumber", "Mobile", "Mobile No", "Mobile Number", "Phone", "Phone Number", "Contact", "WhatsApp"]),
        (LicImportFields.CustomerName, ["CustomerName", "Customer Name", "Name", "Client Name", "Policy Holder", "Policyholder"]),
        (LicImportFields.Email, ["Email", "Email Address", "E-mail"]),
        (LicImportFields.PolicyNumber, ["PolicyNumber", "Policy Number", "Policy No", "Policy No.", "Pol No", "Pol No.", "Policy", "ReferenceNumber", "Reference Number", "Reference No", "Reference No.", "Reference"]),
        (LicImportFields.Title, ["Title", "Plan", "Plan Name", "Product", "Product Name", "Scheme", "Filing Type", "Filing"]),
        (LicImportFields.Amount, ["Amount", "Premium", "Premium Amount", "PremiumAmount", "Modal Premium"]),
        (LicImportFields.RenewingOn, ["RenewingOn", "Renewing On", "Renewal Date", "DueDate", "Due Date", "Next Due", "Next Due Date", "FUP", "Next Premium Due", "Next Period"]),
        (LicImportFields.PolicyStartDate, ["PolicyStartDate", "Policy Start", "Start Date", "DOC", "Date of Commencement", "Commencement Date"]),
        (LicImportFields.EndDate, ["EndDate", "End Date", "Maturity", "Maturity Date", "Policy End"]),
        (LicImportFields.PaymentFrequency, ["PaymentFrequency", "Payment Frequency", "Frequency", "Mode", "Premium Mode", "Premium Frequency"]),
        (LicImportFields.PolicyStatus, ["PolicyStatus", "Policy Status", "Status"]),
        (LicImportFields.AgentReference, ["AgentReference", "Agent Reference", "Agent Code", "Agent", "Agency Code"]),
        (LicImportFields.Paid, ["Paid", "Is Paid", "Premium Paid"])
    ];

    /// <summary>
    /// Day comes before month, as Indian files write dates; ISO dates are what the Excel reader
    /// produces for date cells.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "yyyy-M-d", "yyyy/M/d", "d-MMM-yyyy", "d MMM yyyy", "d/MMM/yyyy"
    ];

    /// <summary>
    /// Field to original header text for prefilling the mapping screen; unmatched fields are absent.
    /// </summary>
    public IReadOnlyDictionary<string, string?> SuggestHeaderMapping(IReadOnlyList<string> headers)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (field, index) in MatchAliases(headers))
        {
            result[field] = headers[index];
        }

        return result;
    }

    /// <summary>
    /// Aliases first, then overrides by header name win; a blank override unmaps its field. Fails
    /// when an override names a header the file lacks or two fields end up on one column.
    /// </summary>
    public ColumnIndexResolveResult ResolveColumnIndexes(
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<string, string>? overrides)
    {
        var columns = MatchAliases(headers);
        if (overrides is null || overrides.Count == 0)
        {
            return ColumnIndexResolveResult.Success(columns);
        }

        foreach (var (field, headerName) in overrides)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(headerName))
            {
                columns.Remove(field);
                continue;
            }

            // The first column wins when trimmed headers repeat.
            var index = FindHeader(headers, headerName.Trim());
            if (index < 0)
            {
                return ColumnIndexResolveResult.Failure($"Mapped header '{headerName.Trim()}' was not found in the file.");
            }

            columns[field] = index;
        }

        var usedIndexes = new Dictionary<int, string>();
        foreach (var (field, index) in columns)
        {
            if (usedIndexes.TryGetValue(index, out var existingField))
            {
                return ColumnIndexResolveResult.Failure(
                    $"Header '{headers[index]}' is mapped to both {existingField} and {field}.");
            }

            usedIndexes[index] = field;
        }

        return ColumnIndexResolveResult.Success(columns);
    }

    /// <summary>
    /// The fields offered for mapping. Required ones are those PreviewAsync demands as columns, plus
    /// the filing type for CA, without which every CA row fails. CA items carry no premium, dates,
    /// frequency or agent, and only a renewal file marks items paid.
    /// </summary>
    public static IReadOnlyList<LicImportFieldDefinition> GetFieldsForMode(LicImportMode mode, string? moduleType)
    {
        var ca = ModuleWorkItemCopy.IsCa(moduleType);
        var fields = new List<LicImportFieldDefinition>
        {
            Define(LicImportFields.PolicyNumber, ca ? "Reference Number" : "Policy Number", true),
            Define(LicImportFields.CustomerName, ca ? "Client Name" : "Customer Name", true),
            Define(LicImportFields.MobileNumber, "Mobile Number", true),
            Define(LicImportFields.RenewingOn, ca ? "Next Period" : "Renewing On", true),
            Define(LicImportFields.Title, ca ? "Filing Type" : "Plan Name", ca),
            Define(LicImportFields.Email, "Email", false)
        };

        if (!ca)
        {
            fields.Add(Define(LicImportFields.Amount, "Premium Amount", false));
            fields.Add(Define(LicImportFields.PolicyStartDate, "Start Date", false));
            fields.Add(Define(LicImportFields.EndDate, "Maturity Date", false));
            fields.Add(Define(LicImportFields.PaymentFrequency, "Payment Frequency", false));
        }

        fields.Add(Define(LicImportFields.PolicyStatus, ca ? "Status" : "Policy Status", false));
        if (!ca)
        {
            fields.Add(Define(LicImportFields.AgentReference, "Agent Code", false));
        }

        if (mode == LicImportMode.Renewal)
        {
            fields.Add(Define(LicImportFields.Paid, "Paid", false));
        }

        return fields;
    }

    /// <summary>
    /// Trimmed cell text, or null when the field is unmapped, the row is short or the cell blank, so
    /// callers can tell "not given" from a value.
    /// </summary>
    public static string? GetCell(IReadOnlyList<string> row, IReadOnlyDictionary<string, int> columns, string field)
    {
        if (!columns.TryGetValue(field, out var index) || index < 0 || index >= row.Count)
        {
            return null;
        }

        var value = row[index]?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Accepts rupee marks ("₹", "Rs.", "INR"), Indian digit grouping ("1,25,000") and the "/-"
    /// written after whole amounts.
    /// </summary>
    public static bool TryParseAmount(string? value, out decimal amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim().Replace("₹", string.Empty);
        foreach (var mark in new[] { "Rs.", "Rs", "INR" })
        {
            if (text.StartsWith(mark, StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(mark.Length);
                break;
            }
        }

        if (text.EndsWith("/-", StringComparison.Ordinal))
        {
            text = text.Substring(0, text.Length - 2);
        }

        return decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>
    /// A bare number is an Excel date serial, which ClosedXML hands over for date cells that carry
    /// no date format.
    /// </summary>
    public static bool TryParseDate(string? value, out DateOnly date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            date = DateOnly.FromDateTime(parsed);
            return true;
        }

        // 2958465 is 9999-12-31, the last day an OLE date can hold.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)
            && serial >= 1
            && serial < 2958466)
        {
            date = DateOnly.FromDateTime(DateTime.FromOADate(serial));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Anything but a clear yes reads as unpaid, so a blank or unknown cell never closes a reminder.
    /// </summary>
    public static bool ParsePaid(string? value) =>
        value?.Trim().ToUpperInvariant() is "YES" or "Y" or "TRUE" or "1" or "PAID";

    private static Dictionary<string, int> MatchAliases(IReadOnlyList<string> headers)
    {
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headers.Count; index++)
        {
            var header = headers[index]?.Trim();
            if (string.IsNullOrEmpty(header))
            {
                continue;
            }

            // A field keeps its first matching column, and one header feeds at most one field.
            var match = Aliases.FirstOrDefault(entry =>
                !columns.ContainsKey(entry.Field)
                && entry.Aliases.Any(alias => string.Equals(alias, header, StringComparison.OrdinalIgnoreCase)));
            if (match.Field is not null)
            {
                columns[match.Field] = index;
            }
        }

        return columns;
    }

    private static int FindHeader(IReadOnlyList<string> headers, string name)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            if (string.Equals(headers[index]?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    private static LicImportFieldDefinition Define(string field, string displayName, bool isRequired) =>
        new() { Field = field, DisplayName = displayName, IsRequired = isRequired };
}
