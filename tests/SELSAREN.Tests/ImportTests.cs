using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Desktop.Services.Import.Readers;

namespace SELSAREN.Tests;

/// <summary>
/// The policy import (by hand and from watched folders) rests on matching a practice's own headers
/// to fields and on reading its amounts, dates and paid marks; the watch keeps its layout per mode.
/// </summary>
public sealed class ImportTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "flowdesk-import-" + Guid.NewGuid().ToString("N"));

    public ImportTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Headers_are_suggested_by_alias_and_overrides_win_or_fail()
    {
        var mapper = new LicColumnMapper();
        string[] headers = ["Pol No.", " Name ", "Mobile", "Phone", "FUP", "Premium", "Mode", "Agent"];

        var suggested = mapper.SuggestHeaderMapping(headers);
        Assert.Equal(" Name ", suggested["CustomerName"]);
        Assert.Equal("Mobile", suggested["MobileNumber"]);
        Assert.Equal("FUP", suggested["RenewingOn"]);
        Assert.False(suggested.ContainsKey("Email"));

        var resolved = mapper.ResolveColumnIndexes(headers, new Dictionary<string, string> { ["MobileNumber"] = "phone", ["Amount"] = "" });
        Assert.Equal(3, resolved.Columns!["MobileNumber"]);
        Assert.False(resolved.Columns.ContainsKey("Amount"));
        Assert.Equal("AgentReference", resolved.Columns.Single(column => column.Value == 7).Key);

        Assert.Equal("Mapped header 'Email' was not found in the file.", mapper.ResolveColumnIndexes(headers, new Dictionary<string, string> { ["Email"] = "Email" }).ErrorMessage);
        Assert.False(mapper.ResolveColumnIndexes(headers, new Dictionary<string, string> { ["CustomerName"] = "Agent" }).IsSuccess);
    }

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
        Assert.Equal(expected, parsed ? amount.ToString(CultureInfo.InvariantCulture) : null);
    }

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

    [Theory]
    [InlineData("LIC", LicImportMode.Master, "PolicyNumber,CustomerName,MobileNumber,RenewingOn", false)]
    [InlineData("LIC", LicImportMode.Renewal, "PolicyNumber,CustomerName,MobileNumber,RenewingOn", true)]
    [InlineData("CA", LicImportMode.Master, "PolicyNumber,CustomerName,MobileNumber,RenewingOn,Title", false)]
    [InlineData("CA", LicImportMode.Renewal, "PolicyNumber,CustomerName,MobileNumber,RenewingOn,Title", true)]
    public async Task Sample_file_lists_the_mode_fields_and_reads_back_fully_mapped(string moduleType, LicImportMode mode, string required, bool hasPaid)
    {
        var fields = LicColumnMapper.GetFieldsForMode(mode, moduleType);
        Assert.Equal(required.Split(','), fields.Where(field => field.IsRequired).Select(field => field.Field));
        Assert.Equal(hasPaid, fields.Any(field => field.Field == "Paid"));
        Assert.Equal(moduleType == "LIC", fields.Any(field => field.Field == "Amount"));

        var (fileName, content) = ImportSampleFileBuilder.Build(moduleType, mode, (_, fallback) => fallback);
        var path = Path.Combine(_folder, fileName);
        File.WriteAllText(path, content);
        var table = await new CsvSpreadsheetReader().ReadAsync(path);

        var columns = new LicColumnMapper().ResolveColumnIndexes(table.Headers, null).Columns!;
        Assert.All(fields, field => Assert.True(columns.ContainsKey(field.Field), field.Field));
        Assert.True(LicColumnMapper.TryParseDate(LicColumnMapper.GetCell(table.Rows[0], columns, "RenewingOn"), out _));
    }

    [Fact]
    public async Task Watch_settings_keep_layout_per_mode_and_resume_only_once_set_up()
    {
        var connectionString = $"Data Source={Path.Combine(_folder, "watch.db")}";
        await DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString);
        using var provider = new ServiceCollection().AddDbContextFactory<DesktopDbContext>(options => options.UseSqlite(connectionString)).BuildServiceProvider();
        var service = new ImportWatchSettingsService(provider.GetRequiredService<IDbContextFactory<DesktopDbContext>>());
        var watchFolder = Path.Combine(_folder, "renewals");

        Assert.True((await service.ResumeAutoImportAsync(LicImportMode.Renewal)).IsFailure);
        var enabled = await service.EnableAutoImportAsync(
            LicImportMode.Renewal, watchFolder, "csv", ["Pol No", "Due"], new Dictionary<string, string> { ["RenewingOn"] = "Due" });
        Assert.True(enabled.IsSuccess);
        Assert.True(Directory.Exists(Path.Combine(watchFolder, "_processed")) && Directory.Exists(Path.Combine(watchFolder, "_rejected")));

        await service.StopAutoImportAsync(LicImportMode.Renewal);
        await service.MarkProcessedAsync(LicImportMode.Renewal, "june.csv", new DateTimeOffset(2024, 6, 1, 0, 0, 0, TimeSpan.Zero));
        Assert.False((await service.GetAsync(LicImportMode.Renewal)).AutoImportEnabled);
        Assert.True((await service.ResumeAutoImportAsync(LicImportMode.Renewal)).IsSuccess);

        var renewal = Assert.Single(await service.GetAllAsync());
        Assert.Equal((LicImportMode.Renewal, true, ".csv", "Due", "june.csv"), (renewal.Mode, renewal.AutoImportEnabled, renewal.FileExtension, renewal.ColumnOverrides["renewingon"], renewal.LastSeenFileName));
        Assert.Equal(["Pol No", "Due"], renewal.PersistedHeaders);
        Assert.False((await service.GetAsync(LicImportMode.Master)).AutoImportEnabled);
    }
}
