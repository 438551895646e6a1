/*
 * Writes one business module's work items to a single-sheet .xlsx workbook. It resolves the
 * module, loads that module's labels, queries and orders the matching work items from a fresh
 * read-only context, then writes a bold header row and one row per item. Header text and the sheet
 * name come from the module vocabulary, falling back to the field key and "WorkItems". A blank
 * path, an unresolved module and file-writing errors come back as failed Results, while
 * cancellation and other exceptions propagate.
 */
using System.Globalization;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Export;

/// <summary>
/// Exports key Work Item fields to .xlsx. Column labels are resolved from the
/// module's UI vocabulary and fall back to the field key when no label is defined.
/// </summary>
public sealed class GenericExportService : IGenericExportService
{
    /// <summary>
    /// Sets the column order; each key is looked up in the vocabulary for its header and mapped to
    /// a value by ResolveExportCell.
    /// </summary>
    private static readonly string[] ExportFieldKeys =
    {
        "CustomerName", "MobileNumber", "Email", "ReferenceNumber", "Title", "Amount",
        "StartDate", "PolicyStartDate", "EndDate", "PaymentFrequency", "PolicyStatus", "AgentReference", "Status"
    };

    private readonly IDbContextFactory<DesktopDbContext> dbContextFactory;
    private readonly IModuleUiVocabulary vocabulary;

    public GenericExportService(IDbContextFactory<DesktopDbContext> dbContextFactory, IModuleUiVocabulary vocabulary)
    {
        this.dbContextFactory = dbContextFactory;
        this.vocabulary = vocabulary;
    }

    public async Task<Result<GenericExportResult>> ExportAsync(
        string filePath,
        GenericExportRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Result.Failure<GenericExportResult>(
                new Error("export_failed", "Export file path is required."));
        }

        // Uses the request's module if it normalizes, otherwise the vocabulary's current module if
        // that normalizes; if neither does, the value is null and the check below returns a
        // failure.
        string normalizedModule = ModuleTypes.TryNormalize(request?.ModuleType, out string resolved)
            ? resolved
            : await vocabulary.GetCurrentModuleTypeAsync(cancellationToken)
              is var active && ModuleTypes.TryNormalize(active, out string activeResolved)
                ? activeResolved
                : null!;
        if (normalizedModule is null)
        {
            return Result.Failure<GenericExportResult>(
                new Error("export_failed", "A business module type is required to export work items."));
        }

        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels =
            await vocabulary.GetVocabularyAsync(normalizedModule, cancellationToken);

        // The Amount column is left out for the CA module.
        string[] fields = ExportFieldKeys
            .Where(key => key != "Amount" || !string.Equals(normalizedModule, "CA", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Excel allows sheet names of at most 31 characters, so a longer plural label is cut to
        // its first 31.
        string sheetName = labels.TryGetValue("WorkItemPlural", out ModuleUiFieldVocabulary? plural) ? plural.Label : "WorkItems";
        if (sheetName.Length > 31)
        {
            sheetName = sheetName[..31];
        }

        // A path with any other extension, or none, is given .xlsx, so "report.csv" and "report"
        // both become "report.xlsx".
        string fullPath = Path.GetFullPath(filePath.Trim());
        if (!Path.GetExtension(fullPath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            fullPath = Path.ChangeExtension(fullPath, ".xlsx");
        }

        using DesktopDbContext dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Customer and RecurrenceRule are loaded here because ResolveExportCell reads them for
        // every row.
        IQueryable<WorkItem> query = dbContext.WorkItems
            .AsNoTracking()
            .Include(workItem => workItem.Customer)
            .Include(workItem => workItem.RecurrenceRule)
            .Where(workItem => workItem.ModuleType == normalizedModule);

        if (request?.Status is { } status)
        {
            // Both sides are cast to int, so the filter matches on the numeric status value.
            query = query.Where(workItem => (int)workItem.Status == (int)status);
        }

        // A null or whitespace-only query adds no filter; otherwise an item matches if the text
        // occurs in its reference, title, customer name or customer mobile number.
        string text = request?.Query?.Trim() ?? string.Empty;
        if (text.Length > 0)
        {
            query = query.Where(workItem =>
                workItem.ReferenceNumber.Contains(text) ||
                workItem.Title.Contains(text) ||
                workItem.Customer.DisplayName.Contains(text) ||
                workItem.Customer.MobileNumber.Contains(text));
        }

        // Ordering by start date, then reference, keeps items with the same start date in a
        // repeatable order.
        List<WorkItem> workItems = await query
            .OrderBy(workItem => workItem.StartDate)
            .ThenBy(workItem => workItem.ReferenceNumber)
            .ToListAsync(cancellationToken);

        try
        {
            // A path with no directory part gives a null or empty directory, so nothing is
            // created.
            string? directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var workbook = new XLWorkbook();
            IXLWorksheet sheet = workbook.Worksheets.Add(sheetName);

            // ClosedXML rows and columns count from 1, so field index 0 goes to column 1 of the
            // header row.
            for (int columnIndex = 0; columnIndex < fields.Length; columnIndex++)
            {
                sheet.Cell(1, columnIndex + 1).Value = labels.TryGetValue(fields[columnIndex], out ModuleUiFieldVocabulary? label)
                    ? label.Label
                    : fields[columnIndex];
                sheet.Cell(1, columnIndex + 1).Style.Font.Bold = true;
            }

            for (int rowIndex = 0; rowIndex < workItems.Count; rowIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                WorkItem workItem = workItems[rowIndex];
                // The policy fields are read from each item's JSON metadata rather than from
                // entity columns.
                WorkItemMetadata metadata = WorkItemMetadata.FromJson(workItem.Metadata);
                // Data starts below the header, so item 0 goes to row 2.
                int excelRow = rowIndex + 2;

                for (int columnIndex = 0; columnIndex < fields.Length; columnIndex++)
                {
                    sheet.Cell(excelRow, columnIndex + 1).Value =
                        ResolveExportCell(fields[columnIndex], workItem, metadata);
                }
            }

            sheet.Columns().AdjustToContents();
            workbook.SaveAs(fullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only IO, access and argument errors while writing are turned into a Conflict
            // failure.
            return Result.Failure<GenericExportResult>(
                new Error("export_failed", "Export file could not be written.", ErrorType.Conflict));
        }

        return Result.Success(new GenericExportResult
        {
            FilePath = fullPath,
            RowCount = workItems.Count
        });
    }

    /// <summary>
    /// Maps a field key to its cell text, with empty text for missing optional values and unknown
    /// keys; Amount uses up to two decimals, so 12.50 gives "12.5" and 12 gives "12", and dates use
    /// invariant yyyy-MM-dd.
    /// </summary>
    private static string ResolveExportCell(string fieldKey, WorkItem workItem, WorkItemMetadata metadata) =>
        fieldKey switch
        {
            "CustomerName" => workItem.Customer.DisplayName,
            "MobileNumber" => workItem.Customer.MobileNumber,
            "Email" => workItem.Customer.Email ?? string.Empty,
            "ReferenceNumber" => workItem.ReferenceNumber,
            "Title" => workItem.Title,
            "Amount" => workItem.Amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty,
            "StartDate" => workItem.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "PolicyStartDate" => metadata.PolicyStartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            "EndDate" => workItem.RecurrenceRule?.EndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            "PaymentFrequency" => metadata.PaymentFrequency ?? string.Empty,
            "PolicyStatus" => metadata.PolicyStatus ?? string.Empty,
            "AgentReference" => metadata.AgentReference ?? string.Empty,
            "Status" => workItem.Status.ToString(),
            _ => string.Empty
        };
}
