/*
 * Reads the first worksheet of an .xlsx or .xlsm workbook through ClosedXML into a
 * SpreadsheetTable. The top row of the used range supplies trimmed headers. Each later row yields
 * one string per header column, and fully blank rows are dropped. ReadCellAsString turns cells
 * into text and writes dates as yyyy-MM-dd, relying on LooksLikeDateFormat to spot numbers shown
 * with a date format. The work runs synchronously and returns an already completed task.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace SELSAREN.Desktop.Services.Import.Readers;


public sealed class ExcelSpreadsheetReader : ISpreadsheetReader
{
    public bool CanRead(string filePath)
    {
        string extension = Path.GetExtension(filePath);

        return extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase);
    }

    public Task<SpreadsheetTable> ReadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using XLWorkbook workbook = new(filePath);
        IXLWorksheet worksheet = workbook.Worksheets.First();
        // RangeUsed gives null when the sheet has no used cells, which produces an empty table.
        IXLRange? range = worksheet.RangeUsed();

        if (range is null)
        {
            return Task.FromResult(new SpreadsheetTable
            {
                Headers = Array.Empty<string>(),
                Rows = Array.Empty<IReadOnlyList<string>>()
            });
        }

        // These bounds are absolute sheet numbers, so a table starting at C5 gives firstRow 5 and
        // firstColumn 3.
        int firstRow = range.FirstRow().RowNumber();
        int lastRow = range.LastRow().RowNumber();
        int firstColumn = range.FirstColumn().ColumnNumber();
        int lastColumn = range.LastColumn().ColumnNumber();

        List<string> headers = [];

        for (int column = firstColumn; column <= lastColumn; column++)
        {
            // Headers take the cell's plain string value, without the date handling in
            // ReadCellAsString.
            string header = worksheet.Cell(firstRow, column).GetString().Trim();
            headers.Add(header);
        }

        List<IReadOnlyList<string>> rows = [];

        for (int row = firstRow + 1; row <= lastRow; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string[] values = new string[headers.Count];
            bool isBlankRow = true;

            for (int i = 0; i < headers.Count; i++)
            {
                // Offsetting from firstColumn lines up each cell with header i.
                string value = ReadCellAsString(worksheet.Cell(row, firstColumn + i));
                values[i] = value;

                if (!string.IsNullOrWhiteSpace(value))
                {
                    isBlankRow = false;
                }
            }

            if (isBlankRow)
                continue;

            rows.Add(values);
        }

        return Task.FromResult(new SpreadsheetTable
        {
            Headers = headers,
            Rows = rows
        });
    }

    private static string ReadCellAsString(IXLCell cell)
    {
        if (cell.IsEmpty())
            return string.Empty;

        // For a true DateTime cell only the date part is kept, and the time of day is dropped.
        if (cell.DataType == XLDataType.DateTime &&
            cell.TryGetValue(out DateTime dateTimeValue))
        {
            return DateOnly.FromDateTime(dateTimeValue)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // A numeric cell whose display format looks like a date is read as an Excel serial date.
        if (cell.DataType == XLDataType.Number &&
            LooksLikeDateFormat(cell.Style.DateFormat.Format ?? string.Empty))
        {
            try
            {
                return DateOnly.FromDateTime(cell.GetDateTime())
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException)
            {
                // Not a real date — fall through to default formatting
            }
        }

        // Any other cell returns its displayed text, trimmed, as its number format renders it.
        return cell.GetFormattedString(null).Trim();
    }
    /// <summary>
    /// Quoted literals and backslash escapes are stripped first, so 0 "days" reduces to 0 and is
    /// not taken for a date, while yyyy-mm-dd still matches.
    /// </summary>
    private static bool LooksLikeDateFormat(string format)
    {
        // Any y, d or m outside quoted or escaped literal text counts as a date, so a format
        // holding only m (such as minutes) also matches.
        format = Regex.Replace(format, "\"[^\"]*\"|\\\\.", string.Empty);
        return format.Contains('y', StringComparison.OrdinalIgnoreCase)
               || format.Contains('d', StringComparison.OrdinalIgnoreCase)
               || format.Contains('m', StringComparison.OrdinalIgnoreCase);
    }
}
