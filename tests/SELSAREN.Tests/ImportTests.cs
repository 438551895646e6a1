/*
 * Tests the policy import at two levels: the parsing rules of LicColumnMapper and the spreadsheet
 * readers, and the full flow through a signed-in DesktopHost. Theories pin header suggestion and
 * override resolution, amount, date and paid parsing, and the fields each mode and module needs.
 * The host tests drive ImportViewModel through file, mapping, preview and apply. They then read
 * customers, work items and reminder rows back from the database. The watcher test starts and
 * stops ImportFolderWatcherService to run single passes while Settings stops, resumes and moves
 * the watches. Every file a test writes goes into a temporary folder of its own.
 */
using System.Globalization;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Desktop.Services.Import.Readers;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The policy import, by hand and from watched folders, run as AppHost joins it; and the rules it
/// rests on: matching a practice's own headers to fields, reading its amounts, dates and paid
/// marks, and which rows a preview refuses.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// Write puts every test file under this folder, and Dispose removes it with all its
    /// subfolders.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "flowdesk-import-" + Guid.NewGuid().ToString("N"));

    public ImportTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // Releasing pooled SQLite connections first means no open handle is left when the folder
        // tree is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Headers_are_suggested_by_alias_and_overrides_win_or_fail()
    {
        var mapper = new LicColumnMapper();
        // The list holds both "Mobile" and "Phone", a padded " Name " and an "Agent" column. These
        // test which header wins, whether padding is kept, and how aliases reach optional fields.
        string[] headers = ["Pol No.", " Name ", "Mobile", "Phone", "FUP", "Premium", "Mode", "Agent"];

        // Suggestions are keyed by field and keep the file's own header text, padding included.
        // "Mobile" is chosen for MobileNumber and "FUP" counts as RenewingOn. No header suggests
        // Email, so that key is absent.
        var suggested = mapper.SuggestHeaderMapping(headers);
        Assert.Equal(" Name ", suggested["CustomerName"]);
        Assert.Equal("Mobile", suggested["MobileNumber"]);
        Assert.Equal("FUP", suggested["RenewingOn"]);
        Assert.False(suggested.ContainsKey("Email"));

        // The lowercase override "phone" still finds "Phone" at index 3. An empty override drops
        // Amount instead of falling back to the suggestion. Fields that are not overridden still
        // resolve by alias, so "Agent" at index 7 becomes AgentReference.
        var resolved = mapper.ResolveColumnIndexes(headers, new Dictionary<string, string> { ["MobileNumber"] = "phone", ["Amount"] = "" });
        Assert.Equal(3, resolved.Columns!["MobileNumber"]);
        Assert.False(resolved.Columns.ContainsKey("Amount"));
        Assert.Equal("AgentReference", resolved.Columns.Single(column => column.Value == 7).Key);

        // An override that names a header absent from the file fails with this exact message.
        Assert.Equal("Mapped header 'Email' was not found in the file.", mapper.ResolveColumnIndexes(headers, new Dictionary<string, string> { ["Email"] = "Email" }).ErrorMessage);
        // Pointing CustomerName at "Agent", a header that exists and that alias matching gives to
        // AgentReference, makes resolution fail.
        Assert.False(mapper.ResolveColumnIndexes(headers, new Dictionary<string, string> { ["CustomerName"] = "Agent" }).IsSuccess);
    }

    /// <summary>
    /// Indian digit grouping, the rupee sign, a "Rs." prefix and a "/-" suffix are all accepted.
    /// Words and empty text fail, which the null expectation stands for.
    /// </summary>
    [Theory]
    [InlineData("12500", "12500")]
    [InlineData("1,25,000.50", "125000.50")]
    [InlineData("₹ 12,500", "12500")]
    [InlineData("Rs. 12,500/-", "12500")]
    [InlineData("twelve", null)]
    [InlineData("", null)]
    public void Amounts_in_rupee_styles_parse(string text, string? expected)
    {
        var parsed = LicColumnMapper.TryParseAmount(text, out var amount);
        // The decimal keeps the scale of its input, so "1,25,000.50" prints as "125000.50" with
        // the trailing zero.
        Assert.Equal(expected, parsed ? amount.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Dates are read day first: "03/15/2024" fails because 15 is no month, and 31 February fails
    /// because it does not exist. Single-digit parts, ISO dates, "15-Mar-2024" and the bare serial
    /// 45366 all give 15 March 2024.
    /// </summary>
    [Theory]
    [InlineData("15/03/2024", "2024-03-15")]
    [InlineData("5-3-2024", "2024-03-05")]
    [InlineData("15.03.2024", "2024-03-15")]
    [InlineData("2024-03-15", "2024-03-15")]
    [InlineData("15-Mar-2024", "2024-03-15")]
    [InlineData("45366", "2024-03-15")]
    [InlineData("03/15/2024", null)]
    [InlineData("31/02/2024", null)]
    [InlineData("soon", null)]
    public void Dates_read_day_first_iso_or_excel_serial(string text, string? expected)
    {
        var parsed = LicColumnMapper.TryParseDate(text, out var date);
        Assert.Equal(expected, parsed ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Padded and uppercase yes marks and "1" count as paid. "No", "pending" and null all count as
    /// unpaid.
    /// </summary>
    [Theory]
    [InlineData("Yes", true)]
    [InlineData(" y ", true)]
    [InlineData("PAID", true)]
    [InlineData("1", true)]
    [InlineData("No", false)]
    [InlineData("pending", false)]
    [InlineData(null, false)]
    public void Only_a_clear_yes_marks_paid(string? text, bool expected) =>
        Assert.Equal(expected, LicColumnMapper.ParsePaid(text));

    /// <summary>
    /// Renewal mode adds a Paid field, the CA module adds Title to the required fields, and only
    /// LIC has an Amount field.
    /// </summary>
    [Theory]
    [InlineData("LIC", LicImportMode.Master, "PolicyNumber,CustomerName,MobileNumber,RenewingOn", false)]
    [InlineData("LIC", LicImportMode.Renewal, "PolicyNumber,CustomerName,MobileNumber,RenewingOn", true)]
    [InlineData("CA", LicImportMode.Master, "PolicyNumber,CustomerName,MobileNumber,RenewingOn,Title", false)]
    [InlineData("CA", LicImportMode.Renewal, "PolicyNumber,CustomerName,MobileNumber,RenewingOn,Title", true)]
    public async Task Sample_file_lists_the_mode_fields_and_reads_back_fully_mapped(string moduleType, LicImportMode mode, string required, bool hasPaid)
    {
        var fields = LicColumnMapper.GetFieldsForMode(mode, moduleType);
        // Assert.Equal compares the sequences in order, so the required fields must come back in
        // exactly this order.
        Assert.Equal(required.Split(','), fields.Where(field => field.IsRequired).Select(field => field.Field));
        Assert.Equal(hasPaid, fields.Any(field => field.Field == "Paid"));
        Assert.Equal(moduleType == "LIC", fields.Any(field => field.Field == "Amount"));

        // The text lookup just returns each fallback, so the sample file carries the default
        // header texts.
        var (fileName, content) = ImportSampleFileBuilder.Build(moduleType, mode, (_, fallback) => fallback);
        var path = Path.Combine(_folder, fileName);
        File.WriteAllText(path, content);
        var table = await new CsvSpreadsheetReader().ReadAsync(path);

        // With no overrides, only alias matching applies. Every mode field resolving proves that
        // the sample headers are recognised, and its first row's date must parse too.
        var columns = new LicColumnMapper().ResolveColumnIndexes(table.Headers, null).Columns!;
        Assert.All(fields, field => Assert.True(columns.ContainsKey(field.Field), field.Field));
        Assert.True(LicColumnMapper.TryParseDate(LicColumnMapper.GetCell(table.Rows[0], columns, "RenewingOn"), out _));
    }

    [Fact]
    public async Task Readers_skip_blank_rows_pad_short_ones_and_read_a_sheet_from_its_used_range()
    {
        // Rows take the header's width: "1,2" is padded with an empty cell, "4,5,6,7" is cut to
        // three cells, and the all-blank ",," row is dropped.
        var csv = await new CsvSpreadsheetReader().ReadAsync(Write("short.csv", "A,B,C\n1,2\n,,\n4,5,6,7\n"));
        Assert.Equal([["1", "2", ""], ["4", "5", "6"]], csv.Rows);

        // The table starts at C3 and row 5 is left empty. The reader must find the headers from
        // the used range, skip the blank row, write the typed date as ISO text and return the
        // formatted "30 days".
        var path = Path.Combine(_folder, "offset.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Policies");
            sheet.Cell("C3").Value = "Policy";
            sheet.Cell("D3").Value = "Due";
            sheet.Cell("C4").Value = 1001;
            sheet.Cell("D4").Value = new DateTime(2027, 2, 2);
            sheet.Cell("C6").Value = "1002";
            sheet.Cell("D6").Value = "soon";
            // A number shown with a unit is no date.
            sheet.Cell("C7").Value = "1003";
            sheet.Cell("D7").Value = 30;
            sheet.Cell("D7").Style.NumberFormat.Format = "0 \"days\"";
            workbook.SaveAs(path);
        }

        var excel = await new ExcelSpreadsheetReader().ReadAsync(path);
        Assert.Equal(["Policy", "Due"], excel.Headers);
        Assert.Equal([["1001", "2027-02-02"], ["1002", "soon"], ["1003", "30 days"]], excel.Rows);
    }

    [Fact]
    public void Manual_import_maps_previews_and_applies_a_csv_then_an_excel_renewal() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = await SignedInAsync();
        var import = host.Get<ImportViewModel>();
        await import.ApplyChromeAsync();

        await import.SetFilePathAsync(Write("empty.csv", string.Empty));
        // An empty file is refused before any mapping, and no file path is kept.
        Assert.Equal(("Import file has no header row.", false), (import.ErrorMessage, import.HasFilePath));

        // "Insured" is not suggested, so CustomerName starts unmapped. Row 3 (P2) has 31 February,
        // and P3's quoted "1,25,000" parses as 125000.
        await import.SetFilePathAsync(Write("book.csv",
            $"Pol No.,Insured,Mobile,FUP,Premium\nP1,Asha Rao,9876500001,{Due(2)},12500\nP2,Vikram Shah,9876500002,31/02/2027,8000\nP3,Meena Iyer,9876500003,{Due(3)},\"1,25,000\""));
        var name = import.ColumnMappings.Single(mapping => mapping.Field == "CustomerName");
        Assert.Equal(("Pol No.", ImportViewModel.NotMappedLabel), (import.ColumnMappings.Single(mapping => mapping.Field == "PolicyNumber").SelectedHeader, name.SelectedHeader));
        // While a required field is unmapped, Next leaves the view on the mapping step.
        await import.GoNextCommand.ExecuteAsync(null);
        Assert.True(import.IsMappingStep);
        name.SelectedHeader = "Insured";
        await import.GoNextCommand.ExecuteAsync(null);
        Assert.Equal((2, 1), (import.PreviewCreateCount, import.PreviewErrorCount));
        // RowNumber counts the header as row 1, so P2, the second data line, is row 3.
        Assert.Equal("Invalid renewing on / next due ('31/02/2027').", import.PreviewRows.Single(row => row.RowNumber == 3).ErrorMessage);
        await import.ApplyCommand.ExecuteAsync(null);
        // Apply writes only the two valid rows. The refused row counts neither as created nor as
        // failed.
        Assert.Equal((2, 0), (import.SummaryCreated, import.SummaryFailed));

        // A month's renewals from Excel: P1 paid and moved on, a new policy, a date that is none.
        var path = Path.Combine(_folder, "renewals.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Renewals");
            sheet.Cell(1, 1).InsertData(new[] { new object[] { "Policy Number", "Customer Name", "Mobile Number", "Renewal Date", "Paid" } });
            // The dates are stored as typed DateTime cells, except P5's text, which the preview
            // must refuse.
            sheet.Cell(2, 1).InsertData(new[]
            {
                new object[] { "P1", "Asha Rao", "9876500001", DateTime.Today.AddMonths(14), "Yes" },
                new object[] { "P4", "Neha Bose", "9876500004", DateTime.Today.AddMonths(4), "" },
                new object[] { "P5", "Om Prakash", "9876500005", "not a date", "" }
            });
            workbook.SaveAs(path);
        }

        var renewal = host.Get<ImportViewModel>();
        // Renewal mode is chosen before the file is loaded, so mapping and preview use the renewal
        // field set.
        renewal.SelectedMode = LicImportMode.Renewal;
        await renewal.SetFilePathAsync(path);
        await renewal.GoNextCommand.ExecuteAsync(null);
        // P1 already exists and is updated, P4 is unknown but named and is created, and P5's date
        // is an error.
        Assert.Equal((true, 1, 1, 1), (renewal.IsPreviewStep, renewal.PreviewCreateCount, renewal.PreviewUpdateCount, renewal.PreviewErrorCount));
        await renewal.ApplyCommand.ExecuteAsync(null);
        Assert.Equal((1, 1), (renewal.SummaryCreated, renewal.SummaryUpdated));

        var customers = host.Get<CustomersViewModel>();
        await customers.LoadAsync();
        // P2 was never created, so only the three valid policies have customers.
        Assert.Equal(["Asha Rao", "Meena Iyer", "Neha Bose"], customers.Customers.Select(customer => customer.DisplayName).OrderBy(text => text));
        var items = host.Get<WorkItemsViewModel>();
        await items.LoadAsync();
        // P1 takes its new Excel date and keeps the master premium of 12500, because the renewal
        // file has no amount column. P4 was created without one and stays null.
        Assert.Equal(
            [("P1", DateOnly.FromDateTime(DateTime.Today.AddMonths(14)), (decimal?)12500m), ("P3", DateOnly.FromDateTime(DateTime.Today.AddMonths(3)), 125000m), ("P4", DateOnly.FromDateTime(DateTime.Today.AddMonths(4)), null)],
            items.WorkItems.Select(item => (item.ReferenceNumber, item.NextDueDate, item.Amount)).OrderBy(item => item.ReferenceNumber));
        // Paid P1 gets its old reminder completed and a new pending one added, while the others
        // each have a single pending reminder.
        Assert.Equal(["P1 Completed", "P1 Pending", "P3 Pending", "P4 Pending"], await RemindersAsync(host));
    });

    [Fact]
    public void Sample_file_saved_from_the_import_screen_imports_back() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = await SignedInAsync();
        var import = host.Get<ImportViewModel>();
        // The method returns the file name and content, which the test writes to disk in place of
        // a save dialog.
        var (fileName, content) = await import.BuildSampleFileAsync();

        // What the view writes where its save dialog points.
        await import.SetFilePathAsync(Write(fileName, content));
        await import.GoNextCommand.ExecuteAsync(null);
        Assert.Equal((true, 1, 0), (import.IsPreviewStep, import.PreviewCreateCount, import.PreviewErrorCount));
        await import.ApplyCommand.ExecuteAsync(null);
        Assert.Equal(1, import.SummaryCreated);
        // The sample's one row is reference 123456789, which gets a single pending reminder.
        Assert.Equal(["123456789 Pending"], await RemindersAsync(host));
    });

    [Fact]
    public void Ca_master_import_dates_the_filing_and_its_reminder_by_the_filing_types_schedule() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = await SignedInAsync("ca@flowdesk.test");
        var import = host.Get<ImportViewModel>();
        // The CA user's file uses its own headers, and the row's period date is 01/01/2030.
        await import.SetFilePathAsync(Write("filings.csv", "Policy no.,Client Name,Mobile Number,Next Period,Filing\nABCDE1234F,Sharma Traders,9876543210,01/01/2030,GST\n"));
        await import.GoNextCommand.ExecuteAsync(null);
        await import.ApplyCommand.ExecuteAsync(null);
        Assert.Equal(1, import.SummaryCreated);

        // GST is due on the 11th: the filing and its reminder both take that date, not the row's.
        using var db = await host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContextAsync();
        var reminder = await db.WorkflowInstances.Include(instance => instance.WorkItem).SingleAsync();
        // The reminder must fall on the 11th and equal the filing's StartDate, whatever day the
        // row gave.
        Assert.Equal((11, reminder.WorkItem!.StartDate), (reminder.DueDate.Day, reminder.DueDate));
    });

    [Fact]
    public void Auto_import_takes_dropped_files_per_mode_and_settings_stop_resume_and_move_the_watch() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = await SignedInAsync();
        // Only one ImportFolderWatcherService is registered among the hosted services; the test
        // drives it directly.
        var watcher = host.Services.GetServices<IHostedService>().OfType<ImportFolderWatcherService>().Single();
        string master = Path.Combine(_folder, "master"), renewals = Path.Combine(_folder, "renewals"), moved = Path.Combine(_folder, "renewals-2");
        const string header = "Policy Number,Customer Name,Mobile Number,Renewing On";

        var import = host.Get<ImportViewModel>();
        // Resuming before any watch has been set up for this mode gives this error.
        await import.ResumeAutoImportCommand.ExecuteAsync(null);
        Assert.Equal("Auto Import is not set up for this import type. Import a file with Auto Import ticked first.", import.ErrorMessage);
        // A manual import with Auto Import ticked sets up the master watch, and the imported file
        // ends up in master/_processed.
        await ImportWatchingAsync(import, Write("first.csv", $"{header}\nM1,Asha Rao,9876500001,{Due(2)}"), master);
        Assert.True(import.AutoImportCurrentlyEnabled && File.Exists(Path.Combine(master, "_processed", "first.csv")));

        // A file in the set-up layout is imported; one that lacks its columns is set aside.
        await PassAsync(watcher, Write("master/june.csv", $"{header}\nM2,Ravi Kumar,9876500002,{Due(3)}"), Write("master/other.csv", "Policy Number,Name\nM9,X"));
        Assert.True(File.Exists(Path.Combine(master, "_processed", "june.csv")) && File.Exists(Path.Combine(master, "_rejected", "other.csv")));

        var settings = host.Get<SystemSettingsViewModel>();
        await settings.InitializeAsync();
        Assert.Equal((master, "Master Auto Import: ON", "Renewal Auto Import: not configured"), (settings.MasterAutoImportFolderPath, settings.MasterAutoImportStatus, settings.RenewalAutoImportStatus));
        await settings.StopMasterAutoImportCommand.ExecuteAsync(null);
        // july.csv is dropped while the master watch is stopped, so it must stay in place until
        // the watch resumes.
        var july = Write("master/july.csv", $"{header}\nM3,Meena Iyer,9876500003,{Due(4)}");

        // The renewal watch, set up by hand, then pointed elsewhere from Settings; its file's
        // arrival shows a pass ran while the stopped master watch left july.csv alone.
        var renewal = host.Get<ImportViewModel>();
        renewal.SelectedMode = LicImportMode.Renewal;
        // This renewal row leaves name and mobile blank for the known M1 and leaves Paid empty.
        await ImportWatchingAsync(renewal, Write("r1.csv", $"{header},Paid\nM1,,,{Due(2)},"), renewals);
        await settings.InitializeAsync();
        settings.RenewalAutoImportFolderPath = moved;
        // Saving from Settings moves the renewal watch to renewals-2, and the master watch stays
        // OFF.
        await settings.SaveRenewalAutoImportFolderCommand.ExecuteAsync(null);
        Assert.Equal((moved, "Renewal Auto Import: ON", "Master Auto Import: OFF"), (settings.RenewalAutoImportFolderPath, settings.RenewalAutoImportStatus, settings.MasterAutoImportStatus));
        // M1 is marked paid and M2 is marked "No". aug.csv leaving the moved folder proves the
        // pass ran.
        await PassAsync(watcher, Write("renewals-2/aug.csv", $"{header},Paid\nM1,,,{Due(14)},Yes\nM2,,,{Due(15)},No"));
        Assert.True(File.Exists(Path.Combine(moved, "_processed", "aug.csv")) && File.Exists(july));

        await settings.ResumeMasterAutoImportCommand.ExecuteAsync(null);
        // After the resume, a further pass picks up the waiting july.csv.
        await PassAsync(watcher, july);
        Assert.True(File.Exists(Path.Combine(master, "_processed", "july.csv")));
        // Paid M1 completes its old reminder and gains a new one. M2, marked "No", has its old
        // reminder cancelled and a new pending one, and M3 has one.
        Assert.Equal(["M1 Completed", "M1 Pending", "M2 Cancelled", "M2 Pending", "M3 Pending"], await RemindersAsync(host));
    });

    [Fact]
    public void Preview_refuses_missing_columns_and_flags_duplicate_blank_and_malformed_rows() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = await SignedInAsync();
        var import = host.Get<ILicImportService>();
        // Missing required columns are refused for the whole file, before any row is read.
        Assert.Equal(
            "Master import requires Customer Name, Mobile Number, and Renewing On / Next Due columns.",
            (await import.PreviewAsync(Write("narrow.csv", "Policy Number,Customer Name\nK1,Asha"), LicImportMode.Master)).Error.Message);

        var master = (await import.PreviewAsync(Write("master.csv",
            $"Policy Number,Customer Name,Mobile Number,Renewing On,Premium\nK1,Asha Rao,98765 00001,{Due(2)},12500\nk1,Ravi Kumar,9876500002,{Due(2)},1\n,Meena Iyer,9876500003,{Due(2)},1\nK4,Neha Bose,9876500004,{Due(2)},twelve\nK5,Om Prakash,--,{Due(2)},1"), LicImportMode.Master)).Value;
        Assert.Equal(
            [null, "Duplicate reference number in import file.", "Reference number is required.", "Invalid premium amount.", "Mobile number is required."],
            master.Rows.Select(row => row.ErrorMessage));
        var applied = (await import.ApplyAsync(master)).Value;
        // Only K1 is created, and rows refused in preview are not counted as failed.
        Assert.Equal((1, 0), (applied.Created, applied.Failed));

        // A renewal row for a known policy needs no name and keeps the stored premium.
        var renewal = (await import.PreviewAsync(Write("renewal.csv", $"Policy Number,Customer Name,Mobile Number,Due Date\nK1,,,{Due(13)}\nK9,,,{Due(13)}"), LicImportMode.Renewal)).Value;
        Assert.Equal((LicImportRowAction.Update, 12500m), (renewal.Rows[0].Action, renewal.Rows[0].Amount));
        Assert.Equal("Customer name is required to create an unknown policy.", renewal.Rows[1].ErrorMessage);
        var errorsOnly = new LicImportPreview { Mode = LicImportMode.Renewal, Rows = [renewal.Rows[1]] };
        // A preview made only of error rows is refused at apply time.
        Assert.Equal("No valid rows to import.", (await import.ApplyAsync(errorsOnly)).Error.Message);
    });

    private string Write(string name, string content)
    {
        var path = Path.Combine(_folder, name);
        // Creating the parent directory lets names like "master/june.csv" land straight in a
        // watched subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Writes dates day first, as the importer reads them. Due(2) is the date two months from
    /// today.
    /// </summary>
    private static string Due(int months) => DateTime.Today.AddMonths(months).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>Signs in (as the LIC agent unless told) and pulls the catalog, whose workflow new items join.</summary>
    private static async Task<DesktopHost> SignedInAsync(string email = "agent@flowdesk.test")
    {
        var host = new DesktopHost();
        var login = await host.Get<IAuthenticationService>().LoginAsync(email, "Passw0rd!");
        await host.Get<ISessionService>().ApplyAuthenticationAsync(login.Value, email);
        // The catalog sync must succeed before any import, since new items join its workflow.
        Assert.True((await host.Get<ICatalogSyncService>().SyncAsync()).IsSuccess);
        return host;
    }

    private static async Task ImportWatchingAsync(ImportViewModel import, string file, string watchFolder)
    {
        // The file is loaded first, then Auto Import and the folder are set. Apply then imports
        // the file and sets up the watch.
        await import.SetFilePathAsync(file);
        import.AutoImportFromFolder = true;
        import.WatchFolderPath = watchFolder;
        await import.GoNextCommand.ExecuteAsync(null);
        await import.ApplyCommand.ExecuteAsync(null);
        Assert.Null(import.ErrorMessage);
    }

    /// <summary>
    /// The watcher polls once as it starts, then every 30 s; one start is one pass, which ends
    /// when the dropped files have been moved out.
    /// </summary>
    private static async Task PassAsync(IHostedService watcher, params string[] dropped)
    {
        // The start triggers the first poll, and the wait lasts until none of the dropped files
        // remains where it was written.
        await watcher.StartAsync(CancellationToken.None);
        await DesktopHost.UntilAsync(() => Task.FromResult(!dropped.Any(File.Exists)));

        // Stopping before the next poll keeps each call to one pass, and the next StartAsync polls
        // again.
        await watcher.StopAsync(CancellationToken.None);
    }

    private static async Task<List<string>> RemindersAsync(DesktopHost host)
    {
        using var db = await host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContextAsync();
        var rows = await db.WorkflowInstances.Select(instance => new { instance.WorkItem!.ReferenceNumber, instance.Status }).ToListAsync();
        // The ordinal sort gives a stable order to compare against, such as "P1 Completed" before
        // "P1 Pending".
        return rows.Select(row => $"{row.ReferenceNumber} {row.Status}").OrderBy(text => text, StringComparer.Ordinal).ToList();
    }
}
