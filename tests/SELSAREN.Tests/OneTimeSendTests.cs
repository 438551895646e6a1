using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Import.Readers;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Tests;

/// <summary>
/// One-time sends: the message variants, finding the mobile column, checking and queueing a
/// spreadsheet, retrying failed rows, and the Auto Send folder watcher, on a migrated database.
/// </summary>
public sealed class OneTimeSendTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "flowdesk-send-" + Guid.NewGuid().ToString("N"));
    private readonly Factory _db;
    private readonly OneTimeSendTemplateService _templates;
    private readonly OneTimeSendWatchSettingsService _watch;
    private readonly AdHocSendService _sends;

    public OneTimeSendTests()
    {
        Directory.CreateDirectory(_root);
        var connectionString = $"Data Source={Path.Combine(_root, "desktop.db")}";
        DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString).GetAwaiter().GetResult();
        _db = new Factory(connectionString);
        _templates = new OneTimeSendTemplateService(_db);
        _watch = new OneTimeSendWatchSettingsService(_db, new AppSettingsStore(_db));
        // The API catalog is only reached for WhatsApp API sends, which these tests do not make.
        _sends = new AdHocSendService(_db, [new CsvSpreadsheetReader()], new TemplateRenderer(), null!, _templates, _watch);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Message_set_drops_blank_slots_falls_back_to_content_and_pads_to_five_slots()
    {
        var messages = OneTimeSendMessageSet.Normalize(new[] { "", " Hello ", null, "Bye" });
        Assert.Equal(new[] { "Hello", "Bye" }, messages);
        Assert.Equal(new[] { "Hello", "Bye", "", "", "" }, OneTimeSendMessageSet.ToSlots(messages));
        Assert.Equal(new[] { "A", "B" }, OneTimeSendMessageSet.Deserialize("[\"A\",\" \",\"B\"]", "A"));
        Assert.Equal(new[] { "Only" }, OneTimeSendMessageSet.Deserialize("not json", "Only"));
    }

    [Fact]
    public void Mobile_header_is_suggested_by_alias_then_by_name_and_found_ignoring_case()
    {
        Assert.Equal("Mobile No", OneTimeSendHeaderResolver.SuggestMobileHeader(new[] { "Name", "Mobile No", "Amount" }));
        Assert.Equal("Client WhatsApp Number", OneTimeSendHeaderResolver.SuggestMobileHeader(new[] { "Name", "Client WhatsApp Number" }));
        Assert.Null(OneTimeSendHeaderResolver.SuggestMobileHeader(new[] { "Name", "City" }));
        Assert.Equal(1, OneTimeSendHeaderResolver.FindMobileHeaderIndex(new[] { "Name", " Mobile " }, "mobile"));
        Assert.Equal(-1, OneTimeSendHeaderResolver.FindMobileHeaderIndex(new[] { "Name" }, "Mobile"));
    }

    [Fact]
    public async Task Preview_flags_the_bad_mobile_and_only_valid_rows_are_queued_with_intro_and_main()
    {
        var file = Write("people.csv", "Name,Mobile,City\nAsha,+91 98765-43210,Pune\nRavi,12ab,Delhi\nMeera,9123456789,Goa\n");
        var request = new AdHocPreviewRequest
        {
            FilePath = file,
            MainMessages = new[] { "Hi {{Name}} from {{City}}", "Hello {{CustomerName}}" },
            IntroContent = "Namaste",
            Provider = CommunicationProvider.WhatsAppDesktop
        };

        var preview = (await _sends.PreviewAsync(request)).Value;
        Assert.Equal("Mobile", preview.MobileHeaderName);
        Assert.Equal(2, preview.ValidCount);
        var bad = Assert.Single(preview.Rows, row => !row.IsValid);
        Assert.Equal(3, bad.RowNumber);
        Assert.Equal("'12ab' is not a valid mobile number.", bad.ErrorMessage);
        Assert.Equal("+919876543210", preview.Rows[0].MobileNumber);
        Assert.Equal(new[] { "Hi Asha from Pune", "Hello Ravi", "Hi Meera from Goa" }, preview.Rows.Select(row => row.RenderedBody));

        var unknown = await _sends.PreviewAsync(new AdHocPreviewRequest { FilePath = file, MainMessages = new[] { "Hi {{Town}}" } });
        Assert.Equal("{{Town}} does not match any column in the file.", unknown.Error.Message);

        var batchId = (await _sends.QueueSendAsync(new AdHocQueueRequest { Name = "Renewals", Preview = preview })).Value;
        using (var db = _db.CreateDbContext())
        {
            var batch = db.AdHocBatches.Include(item => item.Rows).ThenInclude(row => row.QueueItems).Single(item => item.Id == batchId);
            Assert.Equal(AdHocBatchStatus.Queued, batch.Status);
            Assert.Equal(2, batch.TotalCount);
            Assert.All(batch.Rows, row => Assert.Equal("Main,Intro", string.Join(",", row.QueueItems.Select(job => job.MessageKind).OrderBy(kind => kind))));

            // One row goes out, the other fails for good: the batch completes with failures.
            var rows = batch.Rows.OrderBy(row => row.RowNumber).ToList();
            rows[0].Status = AdHocBatchRowStatus.Sent;
            rows[1].Status = AdHocBatchRowStatus.Failed;
            foreach (var job in rows[1].QueueItems)
                job.Status = CommunicationQueueStatus.Failed;
            AdHocSendService.ApplyAggregates(batch);
            Assert.Equal(AdHocBatchStatus.CompletedWithFailures, batch.Status);
            db.SaveChanges();
        }

        Assert.Equal(1, (await _sends.RetryFailedAsync(batchId)).Value);
        var header = (await _sends.GetDetailAsync(batchId)).Header;
        Assert.Equal(AdHocBatchStatus.Sending, header.Status);
        Assert.Equal(0, header.FailedCount);
        var retried = Assert.Single(await _sends.SearchBatchRowsAsync(batchId, "Meera", null, 0, 10));
        Assert.Equal("Pending", retried.QueueStatus);
    }

    [Fact]
    public async Task Watcher_queues_a_dropped_file_and_rejects_one_without_a_mobile_column()
    {
        var folder = Path.Combine(_root, "drop");
        var template = (await _templates.CreateAsync("Greeting", new[] { "Hello {{Name}}" }, "Hi")).Value;
        Assert.True((await _watch.EnableAutoSendAsync(folder, "csv", new[] { "Name" }, template.Id, "Mobile", CommunicationProvider.WhatsAppDesktop)).IsSuccess);
        Write(Path.Combine("drop", "good.csv"), "Name,Mobile\nAsha,9876543210\n");
        Write(Path.Combine("drop", "bad.csv"), "Name,City\nRavi,Delhi\n");

        var watcher = new OneTimeSendFolderWatcherService(_watch, _sends, _templates, new OneTimeSendSettingsService(new AppSettingsStore(_db)), NullLogger<OneTimeSendFolderWatcherService>.Instance);
        await watcher.StartAsync(CancellationToken.None);
        for (var wait = 0; wait < 100 && Directory.EnumerateFiles(folder).Any(); wait++)
            await Task.Delay(100);
        await watcher.StopAsync(CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(folder, "_processed", "good.csv")));
        Assert.True(File.Exists(Path.Combine(folder, "_rejected", "bad.csv")));
        var batches = await _sends.SearchAsync(new AdHocBatchSearchRequest());
        var sent = Assert.Single(batches, batch => batch.Status == AdHocBatchStatus.Queued);
        Assert.Equal((OneTimeSendSource.Auto, "good.csv", 1), (sent.Source, sent.SourceFileName, sent.TotalCount));
        var detail = await _sends.GetDetailAsync(sent.BatchId);
        Assert.Equal(("Hi", template.Id), (detail.IntroContent, detail.TemplateId));
        var rejected = Assert.Single(batches, batch => batch.Status == AdHocBatchStatus.Cancelled);
        Assert.Equal("Auto Send failed: The file has no mobile number column.", rejected.Name);
        Assert.NotNull((await _watch.GetAsync()).LastProcessedUtc);
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private sealed class Factory(string connectionString) : IDbContextFactory<DesktopDbContext>
    {
        public DesktopDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<DesktopDbContext>().UseSqlite(connectionString).Options);
    }
}
