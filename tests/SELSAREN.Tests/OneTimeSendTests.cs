/*
 * Tests one-time sends through a DesktopHost's services and view models. It covers the static
 * helpers for message slots and mobile-column choice, preview and queueing from xlsx and csv
 * files, failure, paging and retry on the history screen, the template lifecycle, and Auto Send by
 * the folder watcher. The host is created lazily on first use of Host, so tests that touch only
 * static helpers never build one. Dispose releases the host before the fast-sending scope. Tests
 * that drive view models run inside DesktopHost.RunOnUiThread.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// One-time sends as the program runs them: composing from a spreadsheet, the history screen,
/// saved templates and the Auto Send folder, plus the message and mobile-column rules under them.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class OneTimeSendTests : IDisposable
{
    /// <summary>
    /// Taken when the test instance is built and held until Dispose, after the host is gone, so its
    /// effect covers the host's whole life.
    /// </summary>
    private readonly IDisposable _fast = SendingSetup.FastSending();
    private DesktopHost? _host;

    /// <summary>
    /// The first access creates the host; every later access in the same test reuses it.
    /// </summary>
    private DesktopHost Host => _host ??= new DesktopHost();

    public void Dispose()
    {
        _host?.Dispose();
        _fast.Dispose();
    }

    [Fact]
    public void Message_set_drops_blank_slots_falls_back_to_content_and_pads_to_five_slots()
    {
        // Blank and null entries are dropped and the rest are trimmed, so four inputs give two
        // messages.
        var messages = OneTimeSendMessageSet.Normalize(new[] { "", " Hello ", null, "Bye" });
        Assert.Equal(new[] { "Hello", "Bye" }, messages);
        // ToSlots pads with empty strings up to five entries.
        Assert.Equal(new[] { "Hello", "Bye", "", "", "" }, OneTimeSendMessageSet.ToSlots(messages));
        // A whitespace-only entry inside stored JSON is dropped as well. When the text is not JSON
        // at all, the fallback content becomes the single message.
        Assert.Equal(new[] { "A", "B" }, OneTimeSendMessageSet.Deserialize("[\"A\",\" \",\"B\"]", "A"));
        Assert.Equal(new[] { "Only" }, OneTimeSendMessageSet.Deserialize("not json", "Only"));
    }

    [Fact]
    public void Mobile_header_is_suggested_by_alias_then_by_name_and_found_ignoring_case()
    {
        // A known alias is taken directly. The second case has no alias among its headers, so the
        // header is found by its name.
        Assert.Equal("Mobile No", OneTimeSendHeaderResolver.SuggestMobileHeader(new[] { "Name", "Mobile No", "Amount" }));
        Assert.Equal("Client WhatsApp Number", OneTimeSendHeaderResolver.SuggestMobileHeader(new[] { "Name", "Client WhatsApp Number" }));
        Assert.Null(OneTimeSendHeaderResolver.SuggestMobileHeader(new[] { "Name", "City" }));
        // Matching trims and ignores case, so " Mobile " at index 1 matches "mobile"; no match
        // gives -1.
        Assert.Equal(1, OneTimeSendHeaderResolver.FindMobileHeaderIndex(new[] { "Name", " Mobile " }, "mobile"));
        Assert.Equal(-1, OneTimeSendHeaderResolver.FindMobileHeaderIndex(new[] { "Name" }, "Mobile"));
    }

    [Fact]
    public async Task Compose_from_xlsx_and_csv_flags_the_bad_row_and_queues_intro_and_main_into_history()
    {
        var sends = Host.Get<IAdHocSendService>();
        var xlsx = Path.Combine(Host.Root, "renewals.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Sheet1");
            // In file numbering the header is row 1, so the row with the unparseable number is row
            // 3, as asserted below; the other two data rows are valid.
            string[][] cells = [["Name", "Phone Number", "City"], ["Asha", "+91 98765-43210", "Pune"], ["Ravi", "12ab", "Delhi"], ["Meera", "9123456789", "Goa"]];
            for (var row = 0; row < cells.Length; row++)
                for (var column = 0; column < 3; column++)
                    sheet.Cell(row + 1, column + 1).Value = cells[row][column];
            book.SaveAs(xlsx);
        }

        // The same data as the workbook but under a Mobile No header, so each file takes a
        // different suggested column while the results must be identical.
        var csv = Write("people.csv", "Name,Mobile No,City\nAsha,+91 98765-43210,Pune\nRavi,12ab,Delhi\nMeera,9123456789,Goa\n");
        foreach (var file in new[] { xlsx, csv })
        {
            var headers = (await sends.InspectAsync(file)).Value.Headers;
            var request = new AdHocPreviewRequest
            {
                FilePath = file,
                MobileHeaderName = OneTimeSendHeaderResolver.SuggestMobileHeader(headers),
                MainMessages = new[] { "Hi {{Name}} from {{City}}", "Hello {{CustomerName}}" },
                IntroContent = "Namaste",
                Provider = CommunicationProvider.WhatsAppDesktop
            };
            var preview = (await sends.PreviewAsync(request)).Value;

            // The invalid row stays in Rows, flagged, but only valid rows are counted.
            Assert.Equal(2, preview.ValidCount);
            var bad = Assert.Single(preview.Rows, row => !row.IsValid);
            Assert.Equal((3, "'12ab' is not a valid mobile number."), (bad.RowNumber, bad.ErrorMessage));
            // Spaces and the dash are removed, and the leading plus is kept.
            Assert.Equal("+919876543210", preview.Rows[0].MobileNumber);
            Assert.Equal(new[] { "Hi Asha from Pune", "Hello Ravi", "Hi Meera from Goa" }, preview.Rows.Select(row => row.RenderedBody));
            // A placeholder with no matching column fails the whole preview with an error rather
            // than marking single rows.
            var unknown = await sends.PreviewAsync(new AdHocPreviewRequest { FilePath = file, MainMessages = new[] { "Hi {{Town}}" }, Provider = CommunicationProvider.WhatsAppDesktop });
            Assert.Equal("{{Town}} does not match any column in the file.", unknown.Error.Message);

            // The batch takes the file's name, which is how the history check below tells the two
            // batches apart.
            Assert.True((await sends.QueueSendAsync(new AdHocQueueRequest { Name = Path.GetFileName(file), Preview = preview })).IsSuccess);
        }

        var history = await sends.SearchAsync(new AdHocBatchSearchRequest());
        // Both batches are in history, and each counts only its two valid rows, still queued.
        Assert.Equal(new[] { "people.csv", "renewals.xlsx" }, history.Select(batch => batch.Name));
        Assert.All(history, batch => Assert.Equal((AdHocBatchStatus.Queued, 2), (batch.Status, batch.TotalCount)));
        // Each valid row waits with an intro job and a main job.
        var rows = await sends.SearchBatchRowsAsync(history[1].BatchId, null, null, 0, 10);
        // Nothing has run the queue yet, so both the intro outcome and the queue status still read
        // Pending.
        Assert.All(rows, row => Assert.Equal(("Pending", "Pending"), (row.IntroOutcome, row.QueueStatus)));
    }

    [Fact]
    public void History_finds_a_batch_pages_its_rows_retries_rows_failed_three_times_and_copies_it() => DesktopHost.RunOnUiThread(async () =>
    {
        // Signs in and connects the API channel, then swaps in a token that the API refuses, so
        // every send attempt fails.
        await Host.SignInConnectedAsync();
        Host.Get<IWhatsAppConnectionService>().SaveAccessToken("bad-token");
        var sends = Host.Get<IAdHocSendService>();
        // Exactly one catalog template is offered for the API provider; its id drives the preview.
        var catalog = Assert.Single(await sends.ListTemplatesAsync(CommunicationProvider.WhatsAppApi));
        // 55 rows, more than one 50-row page. Each row has a distinct mobile number built from its
        // index, for example 919000000001 for row 1.
        var lines = Enumerable.Range(1, 55).Select(i => $"Customer {i:00},9190000{i:00000},{1000 + i},POL-{i},15-Feb-2027");
        var file = Write("premiums.csv", "Client Name,Mobile No,Premium,Policy No,Due Date\n" + string.Join("\n", lines));
        // With a catalog template no main messages are given; the sent text below shows the
        // template filled from the file's columns.
        var preview = (await sends.PreviewAsync(new AdHocPreviewRequest { FilePath = file, CatalogTemplateId = catalog.TemplateId, Provider = CommunicationProvider.WhatsAppApi })).Value;
        var batchId = (await sends.QueueSendAsync(new AdHocQueueRequest { Name = "Premiums", Preview = preview })).Value;

        // The Graph stand-in refuses the token; each pass is one try, and the third one is the last.
        var processor = Host.Get<ICommunicationQueueProcessor>();
        // FailedCount counts a row only after its final try fails, so it stays 0 on passes one and
        // two and jumps to all 55 on pass three.
        for (var pass = 1; pass <= 3; pass++)
        {
            await processor.ProcessDueJobsAsync();
            Assert.Equal(pass < 3 ? 0 : 55, (await sends.GetDetailAsync(batchId)).Header.FailedCount);
        }

        // Search matches part of the batch name, regardless of case here: "prem" finds "Premiums".
        Assert.Single(await sends.SearchAsync(new AdHocBatchSearchRequest { Text = "prem" }));
        Assert.Empty(await sends.SearchAsync(new AdHocBatchSearchRequest { Text = "diwali" }));
        var history = Host.Get<AdHocSendsViewModel>();
        await history.LoadAsync(batchId);
        await history.LoadSelectedDetailAsync();
        Assert.Equal(AdHocBatchStatus.CompletedWithFailures, history.SelectedBatchHeader!.Status);
        Assert.StartsWith("Send template message: Invalid OAuth access token", history.Rows[0].LastError);
        // At 50 per page, moving to the next page leaves rows 51 to 55.
        history.RowPaging.PageSize = 50;
        history.RowPaging.GoToNextPageCommand.Execute(null);
        await history.LoadRowsAsync();
        // The screen's periodic reload keeps the page it is on.
        await history.LoadAsync(batchId);
        await history.LoadSelectedDetailAsync();
        Assert.Equal(("Showing 51–55 of 55", 5), (history.RowPaging.PageStatusText, history.Rows.Count));

        // The accepted token is put back before retrying, so the requeued rows succeed on the next
        // pass.
        Host.Get<IWhatsAppConnectionService>().SaveAccessToken("stub-graph-token");
        // Requeues every failed row of the loaded batch, all 55 here, and reports the count in
        // StatusMessage.
        Assert.True(await history.RetryFailedAsync());
        Assert.Equal("Requeued 55 failed row(s).", history.StatusMessage);
        await processor.ProcessDueJobsAsync();
        Assert.Equal((AdHocBatchStatus.Completed, 55), ((await sends.GetDetailAsync(batchId)).Header.Status, (await sends.GetDetailAsync(batchId)).Header.SentCount));
        // The last row's message as the API received it, with Client Name, Premium and Policy No
        // filled in from that row.
        Assert.Contains("Dear Customer 55, the premium of Rs 1055 for policy POL-55 is due on 2027-02-15.", await Host.Stub().GetStringAsync("stub/graph/messages"));

        var compose = Host.Get<AdHocComposeViewModel>();
        // The copy seed reopens compose with the batch's name, the API channel and the same
        // catalog template selected.
        await compose.InitializeAsync((await sends.CreateCopySeedAsync(batchId)).Value);
        Assert.Equal(("Premiums", true, catalog.TemplateId), (compose.BatchName, compose.IsWhatsAppApiChannel, compose.SelectedTemplateId));
    });

    [Fact]
    public void Templates_are_created_edited_used_in_compose_and_deleted() => DesktopHost.RunOnUiThread(async () =>
    {
        var templates = Host.Get<IOneTimeSendTemplateService>();
        // Created with one main message and an intro; the update renames it, adds a second message
        // and changes the intro.
        var created = (await templates.CreateAsync("Greeting", new[] { "Hello {{Name}}" }, "Hi")).Value;
        Assert.True((await templates.UpdateAsync(created.Id, "Greeting v2", new[] { "Hello {{Name}}", "Hey {{Name}}" }, "Namaste")).IsSuccess);

        var compose = Host.Get<AdHocComposeViewModel>();
        await compose.InitializeAsync();
        await compose.ChangeProviderAsync("WhatsAppDesktop");
        compose.SelectedTemplateLabel = "Greeting v2";
        // Applying fills the message slots and the intro from the template and records its id as
        // the selected template.
        compose.ApplySelectedTemplate();
        Assert.Equal(("Hello {{Name}}", "Hey {{Name}}", "Namaste", created.Id), (compose.MainMessage1, compose.MainMessage2, compose.IntroContent, compose.SelectedTemplateId));
        compose.MainMessage1 = "Dear {{Name}}";
        // Saving under a new name after editing creates a second template; it is the one left
        // after the first is deleted below.
        Assert.True(await compose.SaveAsTemplateAsync("From compose"));

        var watch = Host.Get<IOneTimeSendWatchSettingsService>();
        // Auto Send is pointed at the first template, so its deletion can be seen clearing
        // TemplateId in the watch settings.
        await watch.EnableAutoSendAsync(Path.Combine(Host.Root, "drop"), "csv", new[] { "Name" }, created.Id, "Mobile", CommunicationProvider.WhatsAppDesktop);
        Assert.True((await templates.DeleteAsync(created.Id)).IsSuccess);
        Assert.Equal(new[] { "From compose" }, (await templates.ListAsync()).Select(template => template.Name));
        Assert.Null((await watch.GetAsync()).TemplateId);
    });

    [Fact]
    public void Auto_send_queues_a_dropped_file_rejects_one_without_a_mobile_column_and_stops_from_settings() => DesktopHost.RunOnUiThread(async () =>
    {
        var sends = Host.Get<IAdHocSendService>();
        var folder = Path.Combine(Host.Root, "drop");
        // The seed file is queued by hand with EnableAutoSend and the folder path, which turns on
        // watching that folder; the file itself stays where it is.
        var first = Write(Path.Combine("drop", "first.csv"), "Name,Mobile\nAsha,9876543210\n");
        var preview = (await sends.PreviewAsync(new AdHocPreviewRequest { FilePath = first, MainMessages = new[] { "Hello {{Name}}" }, IntroContent = "Hi", Provider = CommunicationProvider.WhatsAppDesktop })).Value;
        Assert.True((await sends.QueueSendAsync(new AdHocQueueRequest { Name = "Greeting", Preview = preview, EnableAutoSend = true, WatchFolderPath = folder })).IsSuccess);
        // good.csv has the Mobile column and bad.csv lacks it.
        Write(Path.Combine("drop", "good.csv"), "Name,Mobile\nRavi,9876543211\n");
        Write(Path.Combine("drop", "bad.csv"), "Name,City\nMeera,Goa\n");

        // The watcher is taken from the registered hosted services and started and stopped by hand
        // around the wait.
        var watcher = Host.Services.GetServices<IHostedService>().OfType<OneTimeSendFolderWatcherService>().Single();
        await watcher.StartAsync(CancellationToken.None);
        // Waits until at most one file, the seed, is left directly in the folder, which means both
        // dropped files have been moved.
        await DesktopHost.UntilAsync(() => Task.FromResult(Directory.EnumerateFiles(folder).Count() <= 1));
        await watcher.StopAsync(CancellationToken.None);

        // Accepted files go to _processed and rejected ones to _rejected.
        Assert.True(File.Exists(Path.Combine(folder, "_processed", "good.csv")));
        Assert.True(File.Exists(Path.Combine(folder, "_rejected", "bad.csv")));
        Assert.True(File.Exists(first));
        var batches = await sends.SearchAsync(new AdHocBatchSearchRequest());
        // An accepted file becomes one batch named after the file, with the Auto source.
        var auto = Assert.Single(batches, batch => batch.Name == "Auto Send good");
        Assert.Equal((OneTimeSendSource.Auto, AdHocBatchStatus.Queued, 1), (auto.Source, auto.Status, auto.TotalCount));
        var detail = await sends.GetDetailAsync(auto.BatchId);
        // The auto batch reuses the intro and message of the batch that turned Auto Send on.
        Assert.Equal(("Hi", "Hello {{Name}}"), (detail.IntroContent, Assert.Single(detail.MainMessages)));
        // A rejected file still leaves a batch, marked cancelled, whose name gives the missing
        // columns.
        Assert.Contains(batches, batch => batch.Name == "Auto Send failed: Missing columns: Mobile." && batch.Status == AdHocBatchStatus.Cancelled);

        var settings = Host.Get<SystemSettingsViewModel>();
        await settings.InitializeAsync();
        // Stop and Resume flip AutoSendEnabled in the stored watch settings, and Resume reports it
        // in StatusMessage.
        await settings.StopAutoSendCommand.ExecuteAsync(null);
        Assert.False((await Host.Get<IOneTimeSendWatchSettingsService>().GetAsync()).AutoSendEnabled);
        await settings.ResumeAutoSendCommand.ExecuteAsync(null);
        Assert.Equal("One-Time Send Auto Send is on.", settings.StatusMessage);
        Assert.True((await Host.Get<IOneTimeSendWatchSettingsService>().GetAsync()).AutoSendEnabled);
    });

    private string Write(string name, string text)
    {
        // The name may include a subfolder, whose directory is created first.
        var path = Path.Combine(Host.Root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
