/*
 * Maps spreadsheet headers to a fixed set of ad hoc message fields and turns one data row into a
 * placeholder dictionary. ResolveColumnIndexes matches each trimmed header, ignoring case, against
 * an alias table. It then applies caller overrides by header name and rejects any column claimed
 * by two fields. SuggestHeaderMapping runs only the automatic pass and reports the matched header
 * text per field. BuildVariables reads cells through LicColumnMapper, normalising amounts and
 * dates that parse and keeping the trimmed raw text for those that do not.
 */
using SELSAREN.Desktop.Services.Import;

namespace SELSAREN.Desktop.Services.AdHoc;

public sealed class AdHocColumnMapper
{
    /// <summary>
    /// Keys are the field names used in the column map and in Fields. A header matches a field when
    /// it equals one of that field's aliases after trimming, ignoring case, e.g. " mobile no "
    /// matches MobileNumber.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MobileNumber"] = ["MobileNumber", "Mobile", "Mobile No", "Mobile Number", "Phone", "Phone Number", "Contact", "WhatsApp"],
        ["CustomerName"] = ["CustomerName", "Customer Name", "Name", "Client Name", "Policy Holder", "Policyholder"],
        ["Email"] = ["Email", "Email Address", "E-mail"],
        ["PolicyNumber"] = ["PolicyNumber", "Policy Number", "Policy No", "Policy No.", "Pol No", "Pol No.", "Policy", "ReferenceNumber"],
        ["Title"] = ["Title", "Plan", "Plan Name", "Product", "Product Name", "Scheme"],
        ["Amount"] = ["Amount", "Premium", "Premium Amount", "PremiumAmount", "Modal Premium"],
        ["DueDate"] = ["DueDate", "Due Date", "RenewingOn", "Renewing On", "Next Due", "Next Due Date", "FUP", "Next Premium Due"],
        ["PolicyStartDate"] = ["PolicyStartDate", "Policy Start", "Start Date", "DOC", "Date of Commencement", "Commencement Date"],
        ["EndDate"] = ["EndDate", "End Date", "Maturity", "Maturity Date", "Policy End"],
        ["PaymentFrequency"] = ["PaymentFrequency", "Payment Frequency", "Frequency", "Mode", "Premium Mode", "Premium Frequency"],
        ["PolicyStatus"] = ["PolicyStatus", "Policy Status", "Status"],
        ["AgentReference"] = ["AgentReference", "Agent Reference", "Agent Code", "Agent", "Agency Code"]
    };

    public static IReadOnlyList<LicImportFieldDefinition> Fields { get; } =
    [
        new() { Field = "MobileNumber", DisplayName = "Mobile Number", IsRequired = true },
        new() { Field = "CustomerName", DisplayName = "Customer Name", IsRequired = false },
        new() { Field = "Email", DisplayName = "Email", IsRequired = false },
        new() { Field = "PolicyNumber", DisplayName = "Policy Number", IsRequired = false },
        new() { Field = "Title", DisplayName = "Plan / Title", IsRequired = false },
        new() { Field = "Amount", DisplayName = "Premium Amount", IsRequired = false },
        new() { Field = "DueDate", DisplayName = "Due Date", IsRequired = false },
        new() { Field = "PolicyStartDate", DisplayName = "Policy Start / DOC", IsRequired = false },
        new() { Field = "EndDate", DisplayName = "Maturity / End Date", IsRequired = false },
        new() { Field = "PaymentFrequency", DisplayName = "Payment Frequency", IsRequired = false },
        new() { Field = "PolicyStatus", DisplayName = "Policy Status", IsRequired = false },
        new() { Field = "AgentReference", DisplayName = "Agent Code", IsRequired = false }
    ];

    /// <summary>
    /// Without overrides the automatic map is returned as is. With overrides, a blank header name
    /// unmaps the field and an unknown header name fails the whole call; after that, each field
    /// must point to its own column.
    /// </summary>
    public ColumnIndexResolveResult ResolveColumnIndexes(
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<string, string>? overrides)
    {
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Headers are scanned left to right, so when several headers match one field the lowest
        // index wins, e.g. "Phone" at 1 and "Mobile" at 4 give MobileNumber = 1.
        for (int index = 0; index < headers.Count; index++)
        {
            string? header = headers[index];
            if (string.IsNullOrWhiteSpace(header))
                continue;

            foreach (var (field, aliases) in Aliases)
            {
                // Once a field is claimed, a later header matching it, such as a second "Phone",
                // is left unmapped.
                if (columns.ContainsKey(field))
                    continue;

                if (aliases.Any(alias => string.Equals(alias, header.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    columns[field] = index;
                    // Stopping at the first match gives each header at most one field, so the
                    // automatic pass alone never maps one index twice, which is why the early
                    // return below can skip the duplicate check.
                    break;
                }
            }
        }

        if (overrides is null || overrides.Count == 0)
            return ColumnIndexResolveResult.Success(columns);

        var headerLookup = BuildHeaderLookup(headers);

        foreach (var (field, headerName) in overrides)
        {
            if (string.IsNullOrWhiteSpace(field))
                continue;

            // A blank target removes the field even when the automatic pass found it, so a wrong
            // guess can be cleared.
            if (string.IsNullOrWhiteSpace(headerName))
            {
                columns.Remove(field);
                continue;
            }

            var trimmedHeader = headerName.Trim();
            // The first override naming a header not in the file ends the call with a failure, and
            // the partly built map is discarded.
            if (!headerLookup.TryGetValue(trimmedHeader, out int headerIndex))
                return ColumnIndexResolveResult.Failure($"Mapped header '{trimmedHeader}' was not found in the file.");

            columns[field] = headerIndex;
        }

        // An override can point a field at a column the automatic pass gave to another field, e.g.
        // "Status" at index 3 auto-mapped to PolicyStatus and also chosen for PaymentFrequency;
        // that pair fails here with a message naming both fields.
        var usedIndexes = new Dictionary<int, string>();
        foreach (var (field, index) in columns)
        {
            if (usedIndexes.TryGetValue(index, out var existingField))
            {
                var existingHeader = headers[index];
                return ColumnIndexResolveResult.Failure(
                    $"Header '{existingHeader}' is mapped to both {existingField} and {field}.");
            }

            usedIndexes[index] = field;
        }

        return ColumnIndexResolveResult.Success(columns);
    }

    /// <summary>
    /// For each automatically matched field, returns the header text exactly as it appears in the
    /// file, untrimmed.
    /// </summary>
    public IReadOnlyDictionary<string, string> SuggestHeaderMapping(IReadOnlyList<string> headers)
    {
        var auto = ResolveColumnIndexes(headers, overrides: null).Columns;
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (field, index) in auto)
        {
            if (index >= 0 && index < headers.Count)
                result[field] = headers[index];
        }

        return result;
    }

    /// <summary>
    /// A null cell becomes an empty string. An amount that parses is written with up to two
    /// decimals, e.g. 1250.50 gives "1250.5" and 1200 gives "1200". Dates that parse are written as
    /// yyyy-MM-dd.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> BuildVariables(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<string, int> columns)
    {
        var mobile = LicColumnMapper.GetCell(row, columns, "MobileNumber") ?? string.Empty;
        var customerName = LicColumnMapper.GetCell(row, columns, "CustomerName") ?? string.Empty;
        var email = LicColumnMapper.GetCell(row, columns, "Email") ?? string.Empty;
        var policyNumber = LicColumnMapper.GetCell(row, columns, "PolicyNumber") ?? string.Empty;
        var title = LicColumnMapper.GetCell(row, columns, "Title") ?? string.Empty;
        var amount = LicColumnMapper.GetCell(row, columns, "Amount");
        var amountString = LicColumnMapper.TryParseAmount(amount, out var amt)
            ? amt.ToString("0.##")
            : amount?.Trim() ?? string.Empty;
        var dueDate = LicColumnMapper.GetCell(row, columns, "DueDate");
        var dueDateString = LicColumnMapper.TryParseDate(dueDate, out var due)
            ? due.ToString("yyyy-MM-dd")
            : dueDate?.Trim() ?? string.Empty;
        var docDate = LicColumnMapper.GetCell(row, columns, "PolicyStartDate");
        var docDateString = LicColumnMapper.TryParseDate(docDate, out var doc)
            ? doc.ToString("yyyy-MM-dd")
            : docDate?.Trim() ?? string.Empty;
        var endDate = LicColumnMapper.GetCell(row, columns, "EndDate");
        var endDateString = LicColumnMapper.TryParseDate(endDate, out var endDateValue)
            ? endDateValue.ToString("yyyy-MM-dd")
            : endDate?.Trim() ?? string.Empty;
        var frequency = LicColumnMapper.GetCell(row, columns, "PaymentFrequency") ?? string.Empty;
        var status = LicColumnMapper.GetCell(row, columns, "PolicyStatus") ?? string.Empty;
        var agentCode = LicColumnMapper.GetCell(row, columns, "AgentReference") ?? string.Empty;

        // ReferenceNumber repeats PolicyNumber, Amount repeats PremiumAmount and RenewingOn
        // repeats DueDate, so a template can use either name; keys ignore case.
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["CustomerName"] = customerName,
            ["MobileNumber"] = mobile,
            ["Email"] = email,
            ["PolicyNumber"] = policyNumber,
            ["ReferenceNumber"] = policyNumber,
            ["Title"] = title,
            ["PremiumAmount"] = amountString,
            ["Amount"] = amountString,
            ["DueDate"] = dueDateString,
            ["RenewingOn"] = dueDateString,
            ["PaymentFrequency"] = frequency,
            ["PolicyStatus"] = status,
            ["PolicyStartDate"] = docDateString,
            ["EndDate"] = endDateString,
            ["AgentReference"] = agentCode
        };
    }

    /// <summary>
    /// Maps trimmed header text to its index, ignoring case. For repeated headers the first index
    /// is kept, and blank headers never become targets.
    /// </summary>
    private static Dictionary<string, int> BuildHeaderLookup(IReadOnlyList<string> headers)
    {
        var lookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < headers.Count; index++)
        {
            string? header = headers[index];
            if (string.IsNullOrWhiteSpace(header))
                continue;

            var normalized = header.Trim();
            if (!lookup.ContainsKey(normalized))
                lookup[normalized] = index;
        }

        return lookup;
    }
}
