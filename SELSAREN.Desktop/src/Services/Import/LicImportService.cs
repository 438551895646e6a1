/*
 * Imports spreadsheet rows into work items and their customers in two stages. PreviewAsync reads
 * the file, resolves columns and turns each row into a LicImportRow marked Create, Update or
 * Error, without writing anything. ApplyAsync writes only the valid rows: it upserts the customer,
 * then the work item, then refreshes or completes reminder instances. InspectAsync reads headers
 * only, so a caller can offer column overrides before previewing, and ImportAsync runs preview and
 * apply back to back. The session's module type is read on every call and switches behaviour: in
 * the CA module the Title cell must name a catalog filing type, amounts and dates are dropped, and
 * the schedule comes from the catalog.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.Import.Readers;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Results;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.Import;

public sealed class LicImportService : ILicImportService
{
    /// <summary>
    /// Searched in enumeration order; the first reader whose CanRead accepts the path is used, so
    /// registration order decides when more than one reader could match.
    /// </summary>
    private readonly IEnumerable<ISpreadsheetReader> _readers;
    private readonly ICustomerService _customerService;
    private readonly IWorkItemService _workItemService;
    private readonly IReminderEngine _reminderEngine;
    private readonly IFilingTypeCatalog _filingTypeCatalog;
    /// <summary>
    /// The injected instance suggests and resolves header mappings. Cell reads and value parsing go
    /// through LicColumnMapper's static helpers instead.
    /// </summary>
    private readonly LicColumnMapper _columnMapper;
    /// <summary>
    /// Only the current session's ModuleType is used, and it is re-read through CurrentModuleType
    /// on each check rather than cached at construction.
    /// </summary>
    private readonly ISessionService _sessionService;
    private readonly ILogger<LicImportService> _logger;

    public LicImportService(
        IEnumerable<ISpreadsheetReader> readers,
        ICustomerService customerService,
        IWorkItemService workItemService,
        IReminderEngine reminderEngine,
        IFilingTypeCatalog filingTypeCatalog,
        LicColumnMapper columnMapper,
        ISessionService sessionService,
        ILogger<LicImportService> logger)
    {
        _readers = readers;
        _customerService = customerService;
        _workItemService = workItemService;
        _reminderEngine = reminderEngine;
        _filingTypeCatalog = filingTypeCatalog;
        _columnMapper = columnMapper;
        _sessionService = sessionService;
        _logger = logger;
    }

    /// <summary>
    /// Reads the file with requireDataRows false, so a file that has headers but no data can still
    /// be inspected. Returns the raw headers together with the mapper's suggested mapping for the
    /// caller to confirm or override.
    /// </summary>
    public async Task<Result<LicImportInspectResult>> InspectAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var tableResult = await ReadTableAsync(filePath, requireDataRows: false, cancellationToken);
        if (tableResult.IsFailure)
        {
            return Result.Failure<LicImportInspectResult>(tableResult.Error);
        }

        var table = tableResult.Value;
        if (table.Headers.Count == 0)
        {
            return Result.Failure<LicImportInspectResult>(new Error(
                "import_file_invalid",
                "Import file has no header row."));
        }

        return Result.Success(new LicImportInspectResult
        {
            Headers = table.Headers,
            SuggestedMapping = _columnMapper.SuggestHeaderMapping(table.Headers)
        });
    }

    /// <summary>
    /// Validates without writing. columnOverrides are handed to the mapper, which merges them with
    /// its own header matching. The returned preview carries the mode so that ApplyAsync later
    /// picks the matching apply path.
    /// </summary>
    public async Task<Result<LicImportPreview>> PreviewAsync(
        string filePath,
        LicImportMode mode,
        IReadOnlyDictionary<string, string>? columnOverrides = null,
        CancellationToken cancellationToken = default)
    {
        var tableResult = await ReadTableAsync(filePath, requireDataRows: true, cancellationToken);
        if (tableResult.IsFailure)
        {
            return Result.Failure<LicImportPreview>(tableResult.Error);
        }

        var table = tableResult.Value;
        // On success, columns maps logical field keys such as "PolicyNumber" to cell indexes. A
        // failure message from the mapper is passed through unchanged.
        var mapResult = _columnMapper.ResolveColumnIndexes(table.Headers, columnOverrides);
        if (!mapResult.IsSuccess)
        {
            return Result.Failure<LicImportPreview>(new Error("import_file_invalid", mapResult.ErrorMessage!));
        }

        var columns = mapResult.Columns!;

        // The reference column is the only one required in every mode. The user-facing text calls
        // it Reference Number, but the internal key stays "PolicyNumber".
        if (!columns.ContainsKey("PolicyNumber"))
        {
            return Result.Failure<LicImportPreview>(new Error(
                "import_file_invalid",
                "Import file must include a Reference Number column."));
        }

        // Master and Renewal require the same three columns; only the wording of the message
        // differs. For example, a CA-module Renewal file without a mobile column reports "Updated
        // import requires Customer Name, Mobile Number, and Next period columns."
        if (mode == LicImportMode.Master
            && (!columns.ContainsKey("CustomerName")
                || !columns.ContainsKey("MobileNumber")
                || !columns.ContainsKey("RenewingOn")))
        {
            return Result.Failure<LicImportPreview>(new Error(
                "import_file_invalid",
                $"Master import requires Customer Name, Mobile Number, and {NextDueColumnPhrase()} columns."));
        }

        if (mode == LicImportMode.Renewal
            && (!columns.ContainsKey("CustomerName")
                || !columns.ContainsKey("MobileNumber")
                || !columns.ContainsKey("RenewingOn")))
        {
            return Result.Failure<LicImportPreview>(new Error(
                "import_file_invalid",
                $"{UpdateModeNoun()} import requires Customer Name, Mobile Number, and {NextDueColumnPhrase()} columns."));
        }

        var rows = new List<LicImportRow>(table.Rows.Count);
        // This set is shared across all rows and ignores case. After "AB12" is accepted, a later
        // "ab12" is flagged as a duplicate, while the first row keeps its own outcome.
        var policyNumbersInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            // The header counts as spreadsheet row 1, so Rows[0] is reported as row 2. This keeps
            // error messages aligned with what the user sees in the sheet.
            var rowNumber = rowIndex + 2;
            var cells = table.Rows[rowIndex];
            // Rows are mapped one at a time and awaited in order, because MapRowAsync adds to
            // policyNumbersInFile and which row counts as a duplicate depends on that order.
            rows.Add(await MapRowAsync(mode, rowNumber, cells, columns, policyNumbersInFile, cancellationToken));
        }

        return Result.Success(new LicImportPreview
        {
            Mode = mode,
            Rows = rows
        });
    }

    /// <summary>
    /// Applies only rows where IsValid is true; Error rows from the preview are dropped silently
    /// and are not counted in Failed. Each row is applied on its own, so one failure is recorded
    /// and the loop moves on to the next row.
    /// </summary>
    public async Task<Result<LicImportApplyResult>> ApplyAsync(
        LicImportPreview preview,
        CancellationToken cancellationToken = default)
    {
        var validRows = preview.Rows.Where(row => row.IsValid).ToList();
        // A preview in which every row failed is returned as an error rather than as a success
        // with all counts at zero.
        if (validRows.Count == 0)
        {
            return Result.Failure<LicImportApplyResult>(new Error(
                "import_no_valid_rows",
                "No valid rows to import."));
        }

        var created = 0;
        var updated = 0;
        var failed = 0;
        var errors = new List<string>();

        foreach (var row in validRows)
        {
            // This call sits outside the try, so cancellation between rows ends the loop with an
            // exception and is not recorded as a failed row.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Created and Updated follow the Action decided at preview time; the apply step
                // does not reclassify rows.
                var wasCreate = row.Action == LicImportRowAction.Create;
                Result applyResult;
                if (preview.Mode == LicImportMode.Master)
                {
                    applyResult = await ApplyMasterRowAsync(row, cancellationToken);
                }
                else
                {
                    applyResult = await ApplyRenewalRowAsync(row, cancellationToken);
                }

                if (applyResult.IsFailure)
                {
                    failed++;
                    errors.Add($"Row {row.RowNumber}: {applyResult.Error.Message}");
                    continue;
                }

                if (wasCreate)
                {
                    created++;
                }
                else
                {
                    updated++;
                }
            }
            catch (Exception ex)
            {
                // The user only sees a generic message for unexpected exceptions; the details go
                // to the log under the row number.
                failed++;
                errors.Add($"Row {row.RowNumber}: unexpected failure.");
                _logger.LogError(ex, "Import apply failed for spreadsheet row {RowNumber}.", row.RowNumber);
            }
        }

        _logger.LogInformation(
            "LIC import applied. Mode={Mode}, Created={Created}, Updated={Updated}, Failed={Failed}.",
            preview.Mode,
            created,
            updated,
            failed);

        // Returned as success even when some or all rows failed. For example, 3 valid rows with
        // one failure give Created plus Updated equal to 2, Failed equal to 1, and one message in
        // Errors.
        return Result.Success(new LicImportApplyResult
        {
            Created = created,
            Updated = updated,
            Failed = failed,
            Errors = errors
        });
    }

    /// <summary>
    /// Runs preview and apply in one call, with no chance to review the rows in between. Rows that
    /// fail in the preview are skipped, and only rows that fail during apply appear in the result's
    /// Failed count and Errors.
    /// </summary>
    public async Task<Result<LicImportApplyResult>> ImportAsync(
        string filePath,
        LicImportMode mode,
        IReadOnlyDictionary<string, string>? columnOverrides = null,
        CancellationToken cancellationToken = default)
    {
        var preview = await PreviewAsync(filePath, mode, columnOverrides, cancellationToken);
        if (preview.IsFailure)
        {
            return Result.Failure<LicImportApplyResult>(preview.Error);
        }

        return await ApplyAsync(preview.Value, cancellationToken);
    }

    /// <summary>
    /// Runs its checks in order: the path exists, a reader accepts it, the read succeeds, headers
    /// are present and, if requested, data rows are present. Each check returns an
    /// "import_file_invalid" error with its own message.
    /// </summary>
    private async Task<Result<SpreadsheetTable>> ReadTableAsync(
        string filePath,
        bool requireDataRows,
        CancellationToken cancellationToken)
    {
        // Checked before any reader is chosen, so a blank path or missing file never reaches
        // CanRead.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Result.Failure<SpreadsheetTable>(new Error(
                "import_file_invalid",
                "Import file was not found."));
        }

        var reader = _readers.FirstOrDefault(candidate => candidate.CanRead(filePath));
        if (reader is null)
        {
            return Result.Failure<SpreadsheetTable>(new Error(
                "import_file_invalid",
                "Unsupported import file type. Use .xlsx or .csv."));
        }

        SpreadsheetTable table;
        try
        {
            // Only IO, access and invalid-data exceptions become a result here; any other
            // exception from the reader propagates to the caller.
            table = await reader.ReadAsync(filePath, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(ex, "Failed to read import file.");
            return Result.Failure<SpreadsheetTable>(new Error(
                "import_file_invalid",
                "Import file could not be read."));
        }

        if (table.Headers.Count == 0)
        {
            return Result.Failure<SpreadsheetTable>(new Error(
                "import_file_invalid",
                "Import file has no header row."));
        }

        // Only PreviewAsync asks for data rows; InspectAsync accepts a header-only file.
        if (requireDataRows && table.Rows.Count == 0)
        {
            return Result.Failure<SpreadsheetTable>(new Error(
                "import_file_invalid",
                "Import file has no data rows."));
        }

        return Result.Success(table);
    }

    /// <summary>
    /// Builds one preview row in a fixed order. All present values are parsed first, then the
    /// reference number is required and checked for duplicates, then mode-specific rules apply and
    /// the existing work item is looked up. A row with a bad amount and no reference therefore
    /// fails with "Invalid premium amount.", and its reference is never added to the duplicate set.
    /// </summary>
    private async Task<LicImportRow> MapRowAsync(
        LicImportMode mode,
        int rowNumber,
        IReadOnlyList<string> cells,
        IReadOnlyDictionary<string, int> columns,
        HashSet<string> policyNumbersInFile,
        CancellationToken cancellationToken)
    {
        var policyNumber = LicColumnMapper.GetCell(cells, columns, "PolicyNumber");
        var customerName = LicColumnMapper.GetCell(cells, columns, "CustomerName");
        var mobile = LicColumnMapper.GetCell(cells, columns, "MobileNumber");
        var email = LicColumnMapper.GetCell(cells, columns, "Email");
        var title = LicColumnMapper.GetCell(cells, columns, "Title");
        var amountRaw = LicColumnMapper.GetCell(cells, columns, "Amount");
        var renewingRaw = LicColumnMapper.GetCell(cells, columns, "RenewingOn");
        var policyStartRaw = LicColumnMapper.GetCell(cells, columns, "PolicyStartDate");
        var endDateRaw = LicColumnMapper.GetCell(cells, columns, "EndDate");
        var frequency = LicColumnMapper.GetCell(cells, columns, "PaymentFrequency");
        var policyStatus = LicColumnMapper.GetCell(cells, columns, "PolicyStatus");
        var agentReference = LicColumnMapper.GetCell(cells, columns, "AgentReference");
        var paidRaw = LicColumnMapper.GetCell(cells, columns, "Paid");
        // Paid is parsed without any failure path, so an unrecognised Paid cell never makes a row
        // invalid.
        var paid = LicColumnMapper.ParsePaid(paidRaw);

        // A null amount means the cell was not supplied. This is kept distinct from zero so that
        // renewal updates can fall back to the stored amount.
        decimal? amount = null;
        if (amountRaw is not null)
        {
            if (!LicColumnMapper.TryParseAmount(amountRaw, out var parsedAmount))
            {
                return FailRow("Invalid premium amount.");
            }

            amount = parsedAmount;
        }

        DateOnly? renewingOn = null;
        // The next-due date is parsed here even when the mode will require it later, so a
        // malformed value is reported as invalid rather than as missing. The error message quotes
        // the raw text.
        if (renewingRaw is not null)
        {
            if (!LicColumnMapper.TryParseDate(renewingRaw, out var parsedDate))
            {
                return FailRow($"Invalid {NextDueColumnPhrase().ToLowerInvariant()} ('{renewingRaw}').");
            }

            renewingOn = parsedDate;
        }

        DateOnly? policyStartDate = null;
        if (policyStartRaw is not null)
        {
            if (!LicColumnMapper.TryParseDate(policyStartRaw, out var parsedStart))
            {
                return FailRow($"Invalid policy start date ('{policyStartRaw}').");
            }

            policyStartDate = parsedStart;
        }

        DateOnly? endDate = null;
        if (endDateRaw is not null)
        {
            if (!LicColumnMapper.TryParseDate(endDateRaw, out var parsedEnd))
            {
                return FailRow($"Invalid end / maturity date ('{endDateRaw}').");
            }

            endDate = parsedEnd;
        }

        if (string.IsNullOrWhiteSpace(policyNumber))
        {
            return FailRow("Reference number is required.");
        }

        // Add returns false for a reference already seen. The reference is only added once all
        // date and amount parsing has succeeded.
        if (!policyNumbersInFile.Add(policyNumber))
        {
            return FailRow("Duplicate reference number in import file.");
        }

        if (mode == LicImportMode.Master)
        {
            if (string.IsNullOrWhiteSpace(customerName))
            {
                return FailRow("Customer name is required.");
            }

            // A non-blank mobile that normalizes to an empty string is also treated as missing,
            // which matches the same check in the apply path.
            if (string.IsNullOrWhiteSpace(mobile) || CustomerService.NormalizeMobile(mobile).Length == 0)
            {
                return FailRow("Mobile number is required.");
            }

            if (renewingOn is null)
            {
                return FailRow($"{NextDueColumnPhrase()} is required.");
            }

            // Outside CA this succeeds with a null code. In CA, an unknown or inactive filing type
            // is caught here, so the row is marked invalid before apply.
            var resolvedFilingType = await ResolveFilingTypeCodeAsync(title, cancellationToken);
            if (resolvedFilingType.IsFailure)
            {
                return FailRow(resolvedFilingType.Error.Message);
            }

            var masterReference = resolvedFilingType.Value!;
            // The lookup is keyed by module, reference and resolved filing-type code, and its
            // result only decides Create or Update. Master rows never fail because an item already
            // exists.
            var existingMaster = await _workItemService.FindByReferenceAsync(
                CurrentModuleType(),
                policyNumber,
                cancellationToken,
                masterReference);
            // In CA the Title is replaced by the catalog code, and amount, start and end dates and
            // frequency are dropped, because the CA schedule is taken from the catalog at apply
            // time.
            return new LicImportRow
            {
                RowNumber = rowNumber,
                Action = existingMaster is null ? LicImportRowAction.Create : LicImportRowAction.Update,
                CustomerName = customerName,
                MobileNumber = mobile,
                Email = email,
                PolicyNumber = policyNumber,
                Title = IsCaModule ? masterReference : title,
                Amount = IsCaModule ? null : amount,
                RenewingOn = renewingOn,
                PolicyStartDate = IsCaModule ? null : policyStartDate,
                EndDate = IsCaModule ? null : endDate,
                PaymentFrequency = IsCaModule ? null : frequency,
                PolicyStatus = NormalizeImportedPolicyStatus(policyStatus, existingMaster is null),
                AgentReference = agentReference,
                Paid = paid
            };
        }

        // Renewal mode always needs a next-due date. Customer columns are only enforced further
        // down, when the reference is unknown.
        if (renewingOn is null)
        {
            return FailRow($"{NextDueColumnPhrase()} is required.");
        }

        var resolvedRenewalResult = await ResolveFilingTypeCodeAsync(title, cancellationToken);
        if (resolvedRenewalResult.IsFailure)
        {
            return FailRow(resolvedRenewalResult.Error.Message);
        }

        var renewalReference = resolvedRenewalResult.Value!;
        var existingRenewal = await _workItemService.FindByReferenceAsync(
            CurrentModuleType(),
            policyNumber,
            cancellationToken,
            renewalReference);

        // An unknown reference in renewal mode becomes a Create row. It then needs the same
        // customer name and usable mobile as a master row.
        if (existingRenewal is null)
        {
            if (string.IsNullOrWhiteSpace(customerName))
            {
                return FailRow("Customer name is required to create an unknown policy.");
            }

            if (string.IsNullOrWhiteSpace(mobile) || CustomerService.NormalizeMobile(mobile).Length == 0)
            {
                return FailRow("Mobile number is required to create an unknown policy.");
            }

            return new LicImportRow
            {
                RowNumber = rowNumber,
                Action = LicImportRowAction.Create,
                CustomerName = customerName,
                MobileNumber = mobile,
                Email = email,
                PolicyNumber = policyNumber,
                Title = IsCaModule ? renewalReference : title,
                Amount = IsCaModule ? null : amount,
                RenewingOn = renewingOn,
                PolicyStartDate = IsCaModule ? null : policyStartDate,
                EndDate = IsCaModule ? null : endDate,
                PaymentFrequency = IsCaModule ? null : frequency,
                PolicyStatus = NormalizeImportedPolicyStatus(policyStatus, isCreate: true),
                AgentReference = agentReference,
                Paid = paid
            };
        }

        // For updates, a blank Title or Amount falls back to the stored value. Start date, end
        // date, frequency, status and agent reference do not fall back; they pass through as read,
        // blank values included.
        return new LicImportRow
        {
            RowNumber = rowNumber,
            Action = LicImportRowAction.Update,
            CustomerName = customerName,
            MobileNumber = mobile,
            Email = email,
            PolicyNumber = policyNumber,
            Title = IsCaModule ? renewalReference ?? existingRenewal.Title : (title ?? existingRenewal.Title),
            Amount = IsCaModule ? null : (amount ?? existingRenewal.Amount),
            RenewingOn = renewingOn,
            PolicyStartDate = IsCaModule ? null : policyStartDate,
            EndDate = IsCaModule ? null : endDate,
            PaymentFrequency = IsCaModule ? null : frequency,
            PolicyStatus = NormalizeImportedPolicyStatus(policyStatus, isCreate: false),
            AgentReference = agentReference,
            Paid = paid
        };

        // Local function that captures the row's variables as they stand when it is called, so the
        // preview can show what was read. The unparsed next-due text goes into RawRenewingOn, and
        // Amount is still null if its own parse is the one that failed.
        LicImportRow FailRow(string message)
        {
            return new LicImportRow
            {
                RowNumber = rowNumber,
                Action = LicImportRowAction.Error,
                ErrorMessage = message,
                PolicyNumber = policyNumber,
                CustomerName = customerName,
                MobileNumber = mobile,
                Email = email,
                Title = title,
                Amount = amount,
                RawRenewingOn = renewingRaw,
                PaymentFrequency = frequency,
                PolicyStatus = policyStatus,
                AgentReference = agentReference,
                Paid = paid
            };
        }
    }

    /// <summary>
    /// Upserts the customer by mobile first and uses the returned Id to link the work item. It then
    /// resolves the filing type again against the current catalog, upserts the work item, and
    /// refreshes its pending reminder. Any failing step returns early; this method does not undo
    /// earlier writes such as the customer upsert.
    /// </summary>
    private async Task<Result> ApplyMasterRowAsync(
        LicImportRow row,
        CancellationToken cancellationToken)
    {
        var customerResult = await _customerService.UpsertByMobileAsync(
            row.CustomerName!,
            row.MobileNumber!,
            row.Email,
            null,
            SELSAREN.Shared.Contracts.Enums.CustomerStatus.Active,
            cancellationToken);

        if (customerResult.IsFailure)
        {
            return Result.Failure(customerResult.Error);
        }

        var resolvedFilingResult = await ResolveFilingTypeCodeAsync(row.Title, cancellationToken);
        if (resolvedFilingResult.IsFailure)
        {
            return Result.Failure(resolvedFilingResult.Error);
        }

        var filingTypeCode = resolvedFilingResult.Value!;
        var paymentFrequency = row.PaymentFrequency;
        int? dayOfMonth = null;
        // The preview guaranteed RenewingOn for every valid row, so the null-forgiving Value is
        // relied on here.
        var nextDueDate = row.RenewingOn!.Value;

        // In CA, the catalog schedule replaces the row's next-due date, frequency and day of month
        // entirely. The date from the sheet only served to validate the row.
        if (IsCaModule && !string.IsNullOrWhiteSpace(filingTypeCode))
        {
            var scheduleResult = await ResolveCaScheduleAsync(filingTypeCode, cancellationToken);
            if (scheduleResult.IsFailure)
            {
                return Result.Failure(scheduleResult.Error);
            }

            paymentFrequency = scheduleResult.Value.PaymentFrequency;
            dayOfMonth = scheduleResult.Value.DayOfMonth;
            nextDueDate = scheduleResult.Value.NextDue;
        }

        var upsertResult = await _workItemService.UpsertLicAsync(new UpsertLicWorkItemRequest
        {
            ModuleType = CurrentModuleType(),
            CustomerId = customerResult.Value.Id,
            ReferenceNumber = row.PolicyNumber!,
            Title = row.Title ?? string.Empty,
            FilingTypeCode = filingTypeCode,
            Amount = row.Amount,
            NextDueDate = nextDueDate,
            PolicyStartDate = IsCaModule ? null : row.PolicyStartDate,
            EndDate = IsCaModule ? null : row.EndDate,
            PaymentFrequency = paymentFrequency,
            PolicyStatus = row.PolicyStatus,
            AgentReference = row.AgentReference,
            DayOfMonth = dayOfMonth
        }, cancellationToken);

        if (upsertResult.IsFailure)
        {
            return Result.Failure(upsertResult.Error);
        }

        // The reminder is refreshed with nextDueDate, the same date stored on the work item. In the
        // CA module this comes from the catalog schedule rather than the row.
        var refreshResult = await _reminderEngine.RefreshPendingInstanceAsync(
            upsertResult.Value.Id,
            nextDueDate,
            cancellationToken);

        return refreshResult.IsSuccess ? Result.Success() : Result.Failure(refreshResult.Error);
    }

    /// <summary>
    /// Create rows go through the master path. For Update rows, the item is looked up again, the
    /// customer is replaced only when a name and a usable mobile are both given, a Paid row
    /// completes the pending reminder, and then the item is upserted and its reminder moved to the
    /// row's date.
    /// </summary>
    private async Task<Result> ApplyRenewalRowAsync(
        LicImportRow row,
        CancellationToken cancellationToken)
    {
        if (row.Action == LicImportRowAction.Create)
        {
            return await ApplyMasterRowAsync(row, cancellationToken);
        }

        var existingResult = await ResolveFilingTypeCodeAsync(row.Title, cancellationToken);
        if (existingResult.IsFailure)
        {
            return Result.Failure(existingResult.Error);
        }

        var existing = await _workItemService.FindByReferenceAsync(
            CurrentModuleType(),
            row.PolicyNumber!,
            cancellationToken,
            existingResult.Value);
        if (existing is null)
        {
            // Covers an item that existed at preview time but cannot be found at apply time.
            return Result.Failure(new Error("work_item_not_found", "Unknown policy number.", ErrorType.NotFound));
        }

        var customerId = existing.CustomerId;
        // When the row lacks a name or usable mobile, the work item keeps its current CustomerId
        // and no customer is touched.
        if (!string.IsNullOrWhiteSpace(row.CustomerName)
            && !string.IsNullOrWhiteSpace(row.MobileNumber)
            && CustomerService.NormalizeMobile(row.MobileNumber).Length > 0)
        {
            var customerResult = await _customerService.UpsertByMobileAsync(
                row.CustomerName,
                row.MobileNumber,
                row.Email,
                null,
                SELSAREN.Shared.Contracts.Enums.CustomerStatus.Active,
                cancellationToken);

            if (customerResult.IsFailure)
            {
                return Result.Failure(customerResult.Error);
            }

            customerId = customerResult.Value.Id;
        }

        // The pending instance is completed as "Paid" before the work item and its reminder move
        // to the new date. A failure here stops the row before any work item change.
        if (row.Paid)
        {
            var completeResult = await _reminderEngine.CompletePendingInstanceAsync(
                existing.Id,
                "Paid",
                cancellationToken);
            if (completeResult.IsFailure)
            {
                return completeResult;
            }
        }

        // Outside CA the resolved code is null, so the stored FilingTypeCode is carried forward.
        // In CA the catalog code from the Title wins.
        var filingTypeCode = existingResult.Value ?? existing.FilingTypeCode;
        var paymentFrequency = row.PaymentFrequency;
        int? dayOfMonth = null;
        var nextDueDate = row.RenewingOn!.Value;

        // Unlike the master path, the row's own next-due date is kept here, and only frequency and
        // day of month come from the catalog schedule.
        if (IsCaModule && !string.IsNullOrWhiteSpace(filingTypeCode))
        {
            var scheduleResult = await ResolveCaScheduleAsync(filingTypeCode, cancellationToken);
            if (scheduleResult.IsFailure)
            {
                return Result.Failure(scheduleResult.Error);
            }

            paymentFrequency = scheduleResult.Value.PaymentFrequency;
            dayOfMonth = scheduleResult.Value.DayOfMonth;
        }

        // The stored ReferenceNumber and WorkflowDefinitionId are reused, so the update keeps the
        // item's original reference text and workflow rather than the casing typed in the sheet.
        var updateResult = await _workItemService.UpsertLicAsync(new UpsertLicWorkItemRequest
        {
            ModuleType = CurrentModuleType(),
            CustomerId = customerId,
            ReferenceNumber = existing.ReferenceNumber,
            Title = row.Title ?? existing.Title,
            FilingTypeCode = filingTypeCode,
            Amount = row.Amount ?? existing.Amount,
            NextDueDate = nextDueDate,
            PolicyStartDate = IsCaModule ? null : row.PolicyStartDate,
            EndDate = IsCaModule ? null : row.EndDate,
            PaymentFrequency = paymentFrequency,
            PolicyStatus = row.PolicyStatus,
            AgentReference = row.AgentReference,
            WorkflowDefinitionId = existing.WorkflowDefinitionId,
            DayOfMonth = dayOfMonth
        }, cancellationToken);

        if (updateResult.IsFailure)
        {
            return Result.Failure(updateResult.Error);
        }

        // row.RenewingOn is the same value as nextDueDate on this path, because CA renewals do not
        // replace the date.
        var refreshResult = await _reminderEngine.RefreshPendingInstanceAsync(
            updateResult.Value.Id,
            row.RenewingOn!.Value,
            cancellationToken);

        return refreshResult.IsSuccess ? Result.Success() : Result.Failure(refreshResult.Error);
    }

    /// <summary>
    /// An unrecognised or missing session module falls back to "LIC". Every module-dependent check
    /// goes through this method.
    /// </summary>
    private string CurrentModuleType()
    {
        return ModuleTypes.TryNormalize(_sessionService.Current.ModuleType, out var normalized)
            ? normalized
            : "LIC";
    }

    private bool IsCaModule => string.Equals(CurrentModuleType(), "CA", StringComparison.OrdinalIgnoreCase);

    private string NextDueColumnPhrase() =>
        IsCaModule ? "Next period" : "Renewing On / Next Due";

    private string UpdateModeNoun() => IsCaModule ? "Updated" : "Renewal";

    /// <summary>
    /// Blank text counts as absent. For example, blank on a create gives "Active", blank on an
    /// update gives null, and "  lapsed " is trimmed to "lapsed" before label normalization.
    /// </summary>
    private string? NormalizeImportedPolicyStatus(string? policyStatus, bool isCreate)
    {
        var trimmed = string.IsNullOrWhiteSpace(policyStatus) ? null : policyStatus.Trim();
        if (isCreate && trimmed is null)
        {
            return "Active";
        }

        return trimmed is null ? null : WorkItemStatusLabelMapper.NormalizeLabel(trimmed);
    }

    /// <summary>
    /// Outside CA this always succeeds with null. In CA the trimmed title is compared, ignoring
    /// case, with each active CA entry's Code or Name, and the first match's Code is returned. The
    /// catalog is listed afresh on every call, both in preview and again in apply.
    /// </summary>
    private async Task<Result<string?>> ResolveFilingTypeCodeAsync(
        string? title,
        CancellationToken cancellationToken)
    {
        if (!IsCaModule)
        {
            return Result.Success<string?>(null);
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            return Result.Failure<string?>(new Error("validation_error", "Filing type is required."));
        }

        var trimmed = title.Trim();
        var filingTypes = await _filingTypeCatalog.ListAsync("CA", cancellationToken);
        var match = filingTypes.FirstOrDefault(entry =>
            entry.IsActive
            && (string.Equals(entry.Code, trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.Name, trimmed, StringComparison.OrdinalIgnoreCase)));

        if (match is null)
        {
            return Result.Failure<string?>(new Error(
                "validation_error",
                $"Filing type '{trimmed}' was not found in the catalog (or is inactive)."));
        }

        return Result.Success<string?>(match.Code);
    }

    /// <summary>
    /// Builds the CA schedule from the filing type's defaults. The frequency text is mapped to a
    /// frequency and interval, and the next anchor is computed from today, so the same row applied
    /// on different days can get a different due date.
    /// </summary>
    private async Task<Result<(string PaymentFrequency, int DayOfMonth, DateOnly NextDue)>> ResolveCaScheduleAsync(
        string filingTypeCode,
        CancellationToken cancellationToken)
    {
        var filingType = await _filingTypeCatalog.GetByCodeAsync("CA", filingTypeCode, cancellationToken);
        // The active check is repeated at apply time because the catalog entry may have been
        // deactivated since the preview.
        if (filingType is null || !filingType.IsActive)
        {
            return Result.Failure<(string, int, DateOnly)>(new Error(
                "validation_error",
                $"Filing type '{filingTypeCode}' is not available in the catalog."));
        }

        // When the catalog has no defaults, the schedule becomes Monthly on day 1, with
        // DefaultMonth passed through as stored.
        var paymentFrequency = filingType.DefaultPaymentFrequency ?? "Monthly";
        var dayOfMonth = filingType.DefaultDayOfMonth ?? 1;
        var (frequency, interval) = PaymentFrequencyMapper.Map(paymentFrequency);
        var nextDue = CalendarScheduleCalculator.ComputeNextAnchorFromToday(
            frequency,
            interval,
            dayOfMonth,
            filingType.DefaultMonth);

        return Result.Success((paymentFrequency, dayOfMonth, nextDue));
    }
}
