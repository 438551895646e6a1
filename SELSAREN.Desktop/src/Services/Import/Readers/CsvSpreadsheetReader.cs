/*
 * Reads a comma-separated text file into a SpreadsheetTable of trimmed string headers and rows,
 * using CsvHelper with the invariant culture. The first record becomes the header row. Each later
 * record is cut or padded to the header count, and rows whose cells are all blank are dropped.
 * CanRead chooses this reader by file extension alone.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace SELSAREN.Desktop.Services.Import.Readers;

public sealed class CsvSpreadsheetReader : ISpreadsheetReader
{
    public bool CanRead(string filePath)
    {
        string extension = Path.GetExtension(filePath);

        return extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<SpreadsheetTable> ReadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        using FileStream stream = File.OpenRead(filePath);
        using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        // Setting MissingFieldFound and BadDataFound to null turns off CsvHelper's callbacks, so
        // short records and malformed quoting are read instead of throwing.
        CsvConfiguration configuration = new(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim
        };

        using CsvReader csv = new(reader, configuration);

        // A file with no records yields a table with no headers and no rows.
        if (!await csv.ReadAsync())
        {
            return new SpreadsheetTable
            {
                Headers = Array.Empty<string>(),
                Rows = Array.Empty<IReadOnlyList<string>>()
            };
        }

        // ReadHeader must follow the first ReadAsync, because it takes the record just read as the
        // header.
        csv.ReadHeader();

        List<string> headers = (csv.HeaderRecord ?? Array.Empty<string>())
            .Select(header => header?.Trim() ?? string.Empty)
            .ToList();

        List<IReadOnlyList<string>> rows = [];

        while (await csv.ReadAsync())
        {
            // Cancellation is checked once per record, after that record has been read.
            cancellationToken.ThrowIfCancellationRequested();

            // Each row has exactly one value per header: fields past the header count are ignored,
            // and missing fields become empty strings.
            string[] values = new string[headers.Count];

            for (int i = 0; i < headers.Count; i++)
            {
                values[i] = csv.GetField(i)?.Trim() ?? string.Empty;
            }

            // A line such as " , ," trims to all-empty values and is skipped.
            if (values.All(string.IsNullOrWhiteSpace))
                continue;

            rows.Add(values);
        }

        return new SpreadsheetTable
        {
            Headers = headers,
            Rows = rows
        };
    }
}
