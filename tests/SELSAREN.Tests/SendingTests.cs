/*
 * Drives the sending paths end to end through a DesktopHost. Tests queue CSV batches with
 * QueueAsync and run the queue processor. They then check the stub's Graph messages endpoint, the
 * WhatsApp Desktop automation log, the batch details and the database rows.
 * SendingSetup.FastSending configures sending for each test, for example an hourly cap of two in
 * the first, and is disposed at the test's end. Each body runs through DesktopHost.RunOnUiThread.
 * The xUnit collection keeps these tests from running in parallel with the others in it.
 */
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The queue worker and the other senders, against the Graph stand-in (which records what it
/// sent) and the WhatsApp Desktop stand-in (which logs each Enter it is given).
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class SendingTests
{
    [Fact]
    public void Queue_worker_sends_through_the_cloud_api_and_whatsapp_desktop_up_to_the_hourly_cap() => DesktopHost.RunOnUiThread(async () =>
    {
        // With a cap of 2 per hour, two of the three desktop messages can go in this pass and the
        // third must be held.
        using var fast = SendingSetup.FastSending(messagesPerHour: 2);
        using var host = new DesktopHost();
        await host.SignInConnectedAsync();
        var sends = host.Get<IAdHocSendService>();
        // Exactly one Cloud API catalog template is expected.
        var catalog = Assert.Single(await sends.ListTemplatesAsync(CommunicationProvider.WhatsAppApi));
        // The expected sent count of 1 with a Completed batch means only Anil's row goes out, and
        // Bina's row with the number 12345 is not counted as sent. The due date 15-Jan-2027 comes
        // out as 2027-01-15 in the message.
        var api = await QueueAsync(host, "Client Name,Mobile No,Premium,Policy No,Due Date\nAnil,919000011111,2500,POL-1,15-Jan-2027\nBina,12345,1800,POL-2,20-Jan-2027\n",
            new AdHocPreviewRequest { FilePath = "", CatalogTemplateId = catalog.TemplateId, Provider = CommunicationProvider.WhatsAppApi });
        // NewMobile gives each desktop row its own number.
        var desktop = await QueueAsync(host, $"Name,Mobile\nA,{SendingSetup.NewMobile()}\nB,{SendingSetup.NewMobile()}\nC,{SendingSetup.NewMobile()}\n",
            new AdHocPreviewRequest { FilePath = "", MainMessages = new[] { "Hi {{Name}}" }, Provider = CommunicationProvider.WhatsAppDesktop });
        // The length is taken before processing, so only lines written by this pass are read.
        var desktopLog = DesktopLogLength();

        await host.Get<ICommunicationQueueProcessor>().ProcessDueJobsAsync();

        var graph = await host.Stub().GetStringAsync("stub/graph/messages");
        Assert.Contains("\"to\":\"919000011111\"", graph);
        Assert.Contains("Dear Anil, the premium of Rs 2500 for policy POL-1 is due on 2027-01-15.", graph);
        Assert.Equal((AdHocBatchStatus.Completed, 1), ((await sends.GetDetailAsync(api)).Header.Status, (await sends.GetDetailAsync(api)).Header.SentCount));
        Assert.True(DesktopLogSince(desktopLog).Count(line => line.Contains("\tsent\t")) >= 2);
        // The desktop batch is still Sending with two sent, since the cap held the third row back.
        Assert.Equal((AdHocBatchStatus.Sending, 2), ((await sends.GetDetailAsync(desktop)).Header.Status, (await sends.GetDetailAsync(desktop)).Header.SentCount));
        using (var db = host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContext())
        {
            // The third desktop message waits for the oldest send of the hour to age out.
            var held = db.CommunicationQueue.Single(job => job.Status == CommunicationQueueStatus.Pending);
            // The held job is scheduled about an hour out, with a minute's margin either side.
            Assert.InRange(held.ScheduledTime, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddMinutes(61));
            // Three succeeded logs: one Cloud API send and two desktop sends.
            Assert.Equal(3, db.CommunicationLogs.Count(log => log.Status == CommunicationLogStatus.Succeeded));
        }

        // Uses the UTC year and month, the same clock as the queue times checked above.
        var month = await host.Get<IMessageStatsService>().GetMonthlySummaryAsync(DateTimeOffset.UtcNow.Year, DateTimeOffset.UtcNow.Month);
        Assert.Equal((1, 0, 1), (month.SucceededCount, month.FailedCount, month.AdHocSucceeded));
    });

    [Fact]
    public void Intro_goes_first_its_main_waits_the_intro_delay_even_within_one_pass_and_still_goes_out_a_day_late() => DesktopHost.RunOnUiThread(async () =>
    {
        using var fast = SendingSetup.FastSending();
        using var host = new DesktopHost();
        var batchId = await QueueAsync(host, $"Name,Mobile\nAsha,{SendingSetup.NewMobile()}\n",
            new AdHocPreviewRequest { FilePath = "", MainMessages = new[] { "Hi {{Name}}" }, IntroContent = "Namaste {{Name}}", Provider = CommunicationProvider.WhatsAppDesktop });
        var processor = host.Get<ICommunicationQueueProcessor>();

        // Two passes in a row: the first sends the intro, and the second must not send the main,
        // because it is scheduled minutes away.
        await processor.ProcessDueJobsAsync();
        await processor.ProcessDueJobsAsync();

        var row = Assert.Single(await host.Get<IAdHocSendService>().SearchBatchRowsAsync(batchId, null, null, 0, 10));
        // The row reports its intro as sent while the main job still waits in the queue.
        Assert.Equal((AdHocBatchRowStatus.IntroSent, "Sent", "Pending"), (row.Status, row.IntroOutcome, row.QueueStatus));
        using var db = host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContext();
        var main = db.CommunicationQueue.Single(job => job.MessageKind == CommunicationMessageKind.Main);
        // The default intro delay is 5 minutes give or take a fifth.
        Assert.InRange(main.ScheduledTime, DateTimeOffset.UtcNow.AddMinutes(3.9), DateTimeOffset.UtcNow.AddMinutes(6.1));

        // The program did not run that day: a one-time send is not tied to it and goes out now.
        main.ScheduledTime = DateTimeOffset.UtcNow.AddDays(-1);
        await db.SaveChangesAsync();
        // A main scheduled a day in the past is still sent rather than dropped, and the batch then
        // completes.
        await processor.ProcessDueJobsAsync();
        Assert.Equal(AdHocBatchStatus.Completed, (await host.Get<IAdHocSendService>().GetDetailAsync(batchId)).Header.Status);
    });

    [Fact]
    public void A_work_item_whose_step_falls_due_is_sent_and_its_reminder_log_shows_it() => DesktopHost.RunOnUiThread(async () =>
    {
        using var fast = SendingSetup.FastSending();
        using var host = new DesktopHost();
        await host.SignInConnectedAsync();
        // The number is given already as digits, so it matches the number in the expected Graph
        // payload's format.
        var customer = (await host.Get<ICustomerService>().CreateAsync(new CreateCustomerRequest { DisplayName = "Sunita Patil", MobileNumber = "919822200001", Status = CustomerStatus.Active })).Value;
        // The seeded workflow's first step goes out a week before the due date, on the Cloud API.
        var due = DateOnly.FromDateTime(DateTime.Today).AddDays(7);
        Assert.True((await host.Get<IWorkItemService>().UpsertLicAsync(new UpsertLicWorkItemRequest { CustomerId = customer.Id, ReferenceNumber = "POL-7001", Title = "Jeevan Anand", Amount = 4500, NextDueDate = due })).IsSuccess);

        var processor = host.Get<ICommunicationQueueProcessor>();
        // Due steps are enqueued in one call, and the queue is then processed in a separate call.
        await processor.EnqueuePendingStepsAsync();
        await processor.ProcessDueJobsAsync();

        Assert.Contains($"Dear Sunita Patil, the premium of Rs 4500 for policy POL-7001 is due on {due:yyyy-MM-dd}.", await host.Stub().GetStringAsync("stub/graph/messages"));
        var log = await host.Get<IWorkflowLogService>().SearchAsync(new WorkflowLogSearchRequest { Text = "POL-7001" });
        // Step 1 is sent and step 2 is still pending.
        Assert.Equal(new[] { WorkflowStepInstanceStatus.Sent, WorkflowStepInstanceStatus.Pending }, log.OrderBy(item => item.Sequence).Select(item => item.StepStatus).ToArray());
        // The queue status, log status and provider come back as strings.
        Assert.Equal(("Completed", "Succeeded", "WhatsAppApi"), (log.Single(item => item.Sequence == 1).QueueStatus, log.Single(item => item.Sequence == 1).LogStatus, log.Single(item => item.Sequence == 1).Provider));
    });

    [Fact]
    public void Workflow_test_sends_the_chosen_step_with_the_sample_data() => DesktopHost.RunOnUiThread(async () =>
    {
        using var fast = SendingSetup.FastSending();
        using var host = new DesktopHost();
        await host.SignInConnectedAsync();
        // The LIC defaults supply the amount 12500 and the policy POL-TEST-001 expected below.
        // Only the name and mobile are changed.
        var sample = WorkflowTestSampleData.CreateDefaults("LIC");
        sample.CustomerName = "Test Person";
        sample.MobileNumber = "919700000001";
        var tests = host.Get<IWorkflowTestService>();
        var desktopLog = DesktopLogLength();

        // The Cloud API step uses fixed step and template ids, and its placeholders are filled
        // from the sample. The desktop step that follows has a new step id and no template id.
        var api = await tests.SendStepAsync(new WorkflowTestStepInput
        {
            StepId = Guid.Parse("9b000000-0000-4000-8000-000000000101"),
            Sequence = 1,
            ActionType = "WhatsAppApi",
            TemplateId = Guid.Parse("7e000000-0000-4000-8000-000000000101"),
            TemplateContent = "Dear {{CustomerName}}, the premium of Rs {{Amount}} for policy {{PolicyNumber}} is due on {{DueDate}}."
        }, sample);
        var desktop = await tests.SendStepAsync(new WorkflowTestStepInput { StepId = Guid.NewGuid(), Sequence = 2, ActionType = "WhatsAppDesktop", TemplateContent = "Hi {{CustomerName}}" }, sample);

        Assert.True(api.IsSuccess && desktop.IsSuccess);
        Assert.Contains($"Dear Test Person, the premium of Rs 12500 for policy POL-TEST-001 is due on {sample.DueDate}.", await host.Stub().GetStringAsync("stub/graph/messages"));
        Assert.Contains(DesktopLogSince(desktopLog), line => line.Contains("\tsent\t"));
    });

    [Fact]
    public void WhatsApp_Ready_resumes_desktop_sending_after_the_session_gate_paused_it() => DesktopHost.RunOnUiThread(async () =>
    {
        using var fast = SendingSetup.FastSending();
        using var host = new DesktopHost();
        var batchId = await QueueAsync(host, $"Name,Mobile\nAsha,{SendingSetup.NewMobile()}\n",
            new AdHocPreviewRequest { FilePath = "", MainMessages = new[] { "Hi {{Name}}" }, Provider = CommunicationProvider.WhatsAppDesktop });
        var shell = host.Get<AppShellViewModel>();
        var processor = host.Get<ICommunicationQueueProcessor>();
        var sends = host.Get<IAdHocSendService>();
        // A send that found WhatsApp logged out leaves the gate like this.
        host.Get<IWhatsAppDesktopSessionGate>().PauseForLogin(WhatsAppReadinessGuidance.SessionPauseMessage);
        // While paused, the shell offers the Ready command.
        Assert.True(shell.CanSignalWhatsAppReady);

        await processor.ProcessDueJobsAsync();
        // A pass while the gate is paused sends nothing.
        Assert.Equal(0, (await sends.GetDetailAsync(batchId)).Header.SentCount);

        // Ready clears the pause, so the next pass sends the row and the batch completes.
        shell.WhatsAppReadyCommand.Execute(null);
        await processor.ProcessDueJobsAsync();

        Assert.False(shell.IsWhatsAppPaused);
        Assert.StartsWith("WhatsApp Desktop ready. Sends will resume.", shell.StatusMessage);
        Assert.Equal(AdHocBatchStatus.Completed, (await sends.GetDetailAsync(batchId)).Header.Status);
    });

    private static async Task<Guid> QueueAsync(DesktopHost host, string csv, AdHocPreviewRequest request)
    {
        // The CSV is written under the host's root with a unique name, which also becomes the
        // batch name.
        var file = Path.Combine(host.Root, Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(file, csv);
        var sends = host.Get<IAdHocSendService>();
        // The caller's FilePath is not used. The preview is built from the file just written, with
        // the caller's other settings.
        var preview = await sends.PreviewAsync(new AdHocPreviewRequest
        {
            FilePath = file,
            MainMessages = request.MainMessages,
            IntroContent = request.IntroContent,
            CatalogTemplateId = request.CatalogTemplateId,
            Provider = request.Provider
        });
        // Queues the preview as built and returns the new batch id.
        return (await sends.QueueSendAsync(new AdHocQueueRequest { Name = Path.GetFileName(file), Preview = preview.Value })).Value;
    }

    /// <summary>
    /// Returns zero when the log does not exist yet, so reading starts at the beginning.
    /// </summary>
    private static long DesktopLogLength() =>
        File.Exists(Win32WhatsAppDesktopUiAutomation.LogPath) ? new FileInfo(Win32WhatsAppDesktopUiAutomation.LogPath).Length : 0;

    /// <summary>The stand-in's log is shared by every run on the machine; only this test's part is read.</summary>
    private static string[] DesktopLogSince(long offset)
    {
        // ReadWrite sharing lets the log be read while the automation may still have it open for
        // writing.
        using var stream = new FileStream(Win32WhatsAppDesktopUiAutomation.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = offset;
        // Splitting on '\n' leaves any '\r' at the line ends. The checks use Contains, so that
        // does not affect them.
        return new StreamReader(stream).ReadToEnd().Split('\n');
    }
}
