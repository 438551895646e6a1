using System.Globalization;
using CsvHelper;
using SELSAREN.Desktop.Services.Catalog;

namespace SELSAREN.Desktop.Services.Import;

/// <summary>
/// A CSV the user can fill in and import back: its headers are the fields of the chosen mode in
/// the module's own wording, and one example row shows the values and date style the import reads.
/// </summary>
public static class ImportSampleFileBuilder
{
    /// <param name="label">Vocabulary label for a field key, or the given fallback.</param>
    public static (string FileName, string Content) Build(
        string moduleType,
        LicImportMode mode,
        Func<string, string, string> label)
    {
        var ca = ModuleWorkItemCopy.IsCa(moduleType);
        var fields = LicColumnMapper.GetFieldsForMode(mode, moduleType);
        var nextDue = DateTime.Today.AddMonths(1);

        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, leaveOpen: true))
        {
            foreach (var field in fields)
            {
                // The same vocabulary keys the mapping screen reads its labels from.
                var key = field.Field switch
                {
                    LicImportFields.PolicyNumber => "ReferenceNumber",
                    LicImportFields.RenewingOn => "StartDate",
                    _ => field.Field
                };
                csv.WriteField(label(key, field.DisplayName));
            }

            csv.NextRecord();
            foreach (var field in fields)
            {
                csv.WriteField(field.Field switch
                {
                    LicImportFields.PolicyNumber => ca ? "ABCDE1234F" : "123456789",
                    LicImportFields.CustomerName => ca ? "Sharma Traders" : "Ramesh Kumar",
                    LicImportFields.MobileNumber => "9876543210",
                    LicImportFields.Email => ca ? "accounts@sharmatraders.in" : "ramesh.kumar@example.com",
                    LicImportFields.Title => ca ? "GSTR-3B" : "Jeevan Anand",
                    LicImportFields.Amount => "12500",
                    LicImportFields.RenewingOn => nextDue.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    LicImportFields.PolicyStartDate => nextDue.AddYears(-5).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    LicImportFields.EndDate => nextDue.AddYears(15).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    LicImportFields.PaymentFrequency => "Yearly",
                    LicImportFields.PolicyStatus => "Active",
                    LicImportFields.AgentReference => "AG001",
                    LicImportFields.Paid => "No",
                    _ => string.Empty
                });
            }

            csv.NextRecord();
        }

        var fileName = $"{moduleType.ToLowerInvariant()}-{mode.ToString().ToLowerInvariant()}-import-sample.csv";
        return (fileName, writer.ToString());
    }
}
