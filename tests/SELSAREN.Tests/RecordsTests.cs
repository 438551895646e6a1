/*
 * Checks the scheduling, completion, label-mapping, paging and customer rules by calling the
 * calculators, mappers and paging model directly. For customers and upcoming reminders it runs the
 * real services against a fresh SQLite file. Each test instance gets its own database path in the
 * temp folder. MigratedFactoryAsync migrates that file and returns a factory that opens a new
 * context on it for each call, so seeded rows reach the service under test only through the file.
 * Dispose clears the connection pools before deleting the file.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.Ops;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Desktop.ViewModels.Paging;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Tests;

/// <summary>
/// The records screens (customers, work items, workflows, reminder history, Home's next trigger)
/// rest on these rules: when reminders fall, when an occurrence is done, how imported labels read,
/// how lists page, and how customers are keyed and found.
/// </summary>
public sealed class RecordsTests : IDisposable
{
    /// <summary>
    /// The new GUID means each test, which xUnit runs on its own class instance, gets its own
    /// database file, so no test sees another's rows.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "flowdesk-records-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose()
    {
        // Pooled Microsoft.Data.Sqlite connections keep the database file open. Clearing them
        // first lets the delete go through.
        SqliteConnection.ClearAllPools();
        // File.Delete does not throw when the file was never created, as in tests that never open
        // the database.
        File.Delete(_file);
    }

    /// <summary>
    /// Parses only the exact yyyy-MM-dd form with the invariant culture, so the InlineData dates
    /// read the same under any machine locale. Other text throws FormatException.
    /// </summary>
    private static DateOnly D(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    [Theory]
    [InlineData("2024-09-10", RecurrenceFrequency.Yearly, 2, 15, 3, "2026-03-15")]
    [InlineData("2024-02-10", RecurrenceFrequency.Monthly, 1, 31, null, "2024-02-29")]
    [InlineData("2024-03-20", RecurrenceFrequency.Monthly, 3, 15, null, "2024-06-15")]
    [InlineData("2024-03-20", RecurrenceFrequency.Daily, 2, 15, null, "2024-03-21")]
    public void Next_anchor_clamps_short_months_and_skips_a_passed_day(string from, RecurrenceFrequency frequency, int interval, int day, int? month, string expected)
    {
        // Row two: from 2024-02-10, monthly on day 31, February 2024 has 29 days, so the anchor is
        // clamped to 2024-02-29. Row three: day 15 has passed by March 20, and interval 3 gives
        // 2024-06-15. Row four: a daily rule ignores the day field and lands on the next day. Row
        // one expects 2026-03-15 with interval 2, though 2025-03-15 also lies after the start.
        Assert.Equal(D(expected), CalendarScheduleCalculator.NextAnchor(D(from), frequency, interval, day, month));
    }

    [Theory]
    [InlineData("2023-02-28", RecurrenceFrequency.Monthly, 1, 31, null, "2023-03-31")]
    [InlineData("2024-01-31", RecurrenceFrequency.Yearly, 1, 31, 4, "2025-04-30")]
    [InlineData("2024-01-01", RecurrenceFrequency.Weekly, 0, 1, null, "2024-01-08")]
    public void Advance_restores_the_configured_day_and_never_stands_still(string anchor, RecurrenceFrequency frequency, int interval, int day, int? month, string expected)
    {
        // AdvanceAnchor steps on from an existing anchor. 2023-02-28 with day 31 becomes
        // 2023-03-31, taking back the day February had clamped. A yearly April 31 rule lands on
        // 2025-04-30 because April has 30 days. An interval of 0 still moves one week forward, so
        // the anchor never repeats.
        Assert.Equal(D(expected), CalendarScheduleCalculator.AdvanceAnchor(D(anchor), frequency, interval, day, month));
    }

    [Fact]
    public void First_reminder_follows_the_earliest_enabled_step_and_send_times_are_local()
    {
        var due = D("2025-03-10");
        // As the expected dates show, the second tuple element is the day offset and the third is
        // the enabled flag. The disabled -7 step is ignored, and the earliest of -3 and 0 gives
        // 2025-03-07. With no enabled step the result is null.
        Assert.Equal(D("2025-03-07"), FirstReminderCalculator.Calculate(due, [(2, -3, true), (1, -7, false), (3, 0, true)]));
        Assert.Null(FirstReminderCalculator.Calculate(due, [(1, -7, false)]));

        // With no preferred time the date becomes midnight at UTC offset zero.
        Assert.Equal(new DateTimeOffset(2025, 3, 7, 0, 0, 0, TimeSpan.Zero), PreferredSendScheduler.OnDate(D("2025-03-07"), null));
        var atTen = PreferredSendScheduler.OnDate(D("2025-03-07"), new TimeOnly(10, 0));
        // With a preferred time the result is 10:00 in the machine's local zone, so converting it
        // back to local time gives 10:00 whatever zone the test runs in.
        Assert.Equal(new DateTime(2025, 3, 7, 10, 0, 0), TimeZoneInfo.ConvertTime(atTen, TimeZoneInfo.Local).DateTime);
        // Exactly at the preferred time the next send is tomorrow's; a minute earlier it is today's.
        Assert.Equal(atTen.AddDays(1), PreferredSendScheduler.NextOccurrence(new TimeOnly(10, 0), atTen));
        Assert.Equal(atTen, PreferredSendScheduler.NextOccurrence(new TimeOnly(10, 0), atTen.AddMinutes(-1)));
    }

    [Theory]
    [InlineData(WorkflowInstanceStatus.Pending, new[] { WorkflowStepInstanceStatus.Sent, WorkflowStepInstanceStatus.Failed, WorkflowStepInstanceStatus.Skipped }, true)]
    [InlineData(WorkflowInstanceStatus.Pending, new[] { WorkflowStepInstanceStatus.Sent, WorkflowStepInstanceStatus.Pending }, false)]
    [InlineData(WorkflowInstanceStatus.Pending, new WorkflowStepInstanceStatus[0], false)]
    [InlineData(WorkflowInstanceStatus.Paid, new[] { WorkflowStepInstanceStatus.Sent }, false)]
    public void Occurrence_completes_only_when_no_step_is_pending(WorkflowInstanceStatus status, WorkflowStepInstanceStatus[] steps, bool completes)
    {
        // The reason is a single space rather than empty, so the test can tell whether the method
        // overwrote it.
        var instance = new WorkflowInstance { Status = status, CompletionReason = " " };
        foreach (var step in steps)
        {
            instance.StepInstances.Add(new WorkflowStepInstance { Status = step });
        }

        // Completion needs at least one step and no Pending step, and it changes only a Pending
        // occurrence. The empty-step row and the Paid row both return false and leave the status
        // and reason as they were.
        Assert.Equal(completes, WorkflowOccurrenceRules.TryMarkCompletedWhenAllStepsExecuted(instance));
        Assert.Equal(completes ? WorkflowInstanceStatus.Completed : status, instance.Status);
        Assert.Equal(completes ? "All reminder steps executed." : " ", instance.CompletionReason);
        // The expected value states that every status except Pending and Paid stops processing.
        // These rows exercise only those two.
        Assert.Equal(status != WorkflowInstanceStatus.Pending && status != WorkflowInstanceStatus.Paid, WorkflowOccurrenceRules.StopsProcessing(status));
    }

    [Theory]
    [InlineData(" In Force ", WorkItemStatus.Active, "Active")]
    [InlineData("lapsed", WorkItemStatus.Inactive, "Inactive")]
    [InlineData("Paid Up", WorkItemStatus.Inactive, "Inactive")]
    [InlineData("", WorkItemStatus.Active, "Active")]
    [InlineData("unheard of", WorkItemStatus.Active, "Active")]
    public void Policy_status_labels_gate_only_the_listed_terms(string label, WorkItemStatus status, string normalized)
    {
        // Per these rows, labels are trimmed and matched without regard to case, so " In Force "
        // gives Active and "lapsed" gives Inactive. Empty or unknown text falls back to Active,
        // and the normalized label is the status name.
        Assert.Equal(status, WorkItemStatusLabelMapper.ToWorkItemStatus(label));
        Assert.Equal(normalized, WorkItemStatusLabelMapper.NormalizeLabel(label));
    }

    [Theory]
    [InlineData("Half-Yearly", RecurrenceFrequency.Monthly, 6)]
    [InlineData("half yearly", RecurrenceFrequency.Monthly, 6)]
    [InlineData("qly", RecurrenceFrequency.Monthly, 3)]
    [InlineData("M", RecurrenceFrequency.Monthly, 1)]
    [InlineData("Weekly", RecurrenceFrequency.Weekly, 1)]
    [InlineData(null, RecurrenceFrequency.Yearly, 1)]
    [InlineData("fortnightly", RecurrenceFrequency.Yearly, 1)]
    public void Payment_frequency_labels_map_to_a_recurrence(string? label, RecurrenceFrequency frequency, int interval)
    {
        // Half-yearly and quarterly become monthly with intervals 6 and 3, with a hyphen or a
        // space. Null or an unknown label such as fortnightly falls back to yearly with interval
        // 1.
        Assert.Equal((frequency, interval), PaymentFrequencyMapper.Map(label));
    }

    [Theory]
    [InlineData(250, 100, 3, "Showing 201–250 of 250")]
    [InlineData(100, 50, 2, "Showing 51–100 of 100")]
    [InlineData(0, 100, 0, "Showing 0 of 0")]
    public void Paging_counts_partial_pages_and_stops_at_the_last(int total, int size, int pages, string lastPageText)
    {
        var paging = new PagedGridViewModel { TotalCount = total, PageSize = size };
        // Going to the last page and then pressing Next checks that Next does nothing past the
        // end. For example, 250 items at 100 per page gives 3 pages, and the last page shows items
        // 201 to 250.
        paging.GoToLastPageCommand.Execute(null);
        paging.GoToNextPageCommand.Execute(null);

        Assert.Equal(pages, paging.TotalPages);
        // With zero items there are zero pages, and the text reads "Showing 0 of 0" with no range.
        Assert.Equal(lastPageText, paging.PageStatusText);
        Assert.False(paging.CanGoToNextPage);
        // Previous is available only when there is more than one page, because only then is the
        // last page not the first.
        Assert.Equal(total > size, paging.CanGoToPreviousPage);

        // A new page size, or a nonsense one, starts again on the first page.
        paging.PageSize = 0;
        // A page size of 0 is replaced by 100, and the index goes back to 0.
        Assert.Equal((100, 0), (paging.PageSize, paging.PageIndex));
    }

    [Fact]
    public async Task Customers_are_keyed_by_mobile_digits_and_refused_on_a_taken_number()
    {
        var service = new CustomerService(await MigratedFactoryAsync());

        // "+91 98765-43210" keeps only its digits, 919876543210. The name is trimmed, a whitespace
        // e-mail becomes null, and an unset status comes back as Pending.
        var ravi = await service.CreateAsync(new CreateCustomerRequest { DisplayName = " Ravi Kumar ", MobileNumber = "+91 98765-43210", Email = " " });
        var asha = await service.CreateAsync(new CreateCustomerRequest { DisplayName = "Asha Rao", MobileNumber = "91 99887 76655", Email = "asha@example.in", Status = CustomerStatus.Active });
        // These are the same digits as Ravi's number in another format, so a Conflict is expected.
        var twin = await service.CreateAsync(new CreateCustomerRequest { DisplayName = "Other", MobileNumber = "919876543210" });
        // "n/a" has no digits, so the result is a Validation error rather than a customer with an
        // empty key.
        var blank = await service.CreateAsync(new CreateCustomerRequest { DisplayName = "Nobody", MobileNumber = "n/a" });

        Assert.Equal(("Ravi Kumar", "919876543210", null, CustomerStatus.Pending), (ravi.Value.DisplayName, ravi.Value.MobileNumber, ravi.Value.Email, ravi.Value.Status));
        Assert.Equal(ErrorType.Conflict, twin.Error.Type);
        Assert.Equal(ErrorType.Validation, blank.Error.Type);

        // The importer's upsert finds the customer by the same digits and keeps the e-mail it
        // does not supply.
        var upserted = await service.UpsertByMobileAsync("Asha R.", "+91-99887-76655");
        // The unchanged id, e-mail and Active status show that the upsert updated Asha's row
        // rather than inserting a new one.
        Assert.Equal((asha.Value.Id, "asha@example.in", CustomerStatus.Active), (upserted.Value.Id, upserted.Value.Email, upserted.Value.Status));
        // FindByMobileAsync is given the digits already normalized and returns the renamed
        // customer.
        Assert.Equal("Asha R.", (await service.FindByMobileAsync("919988776655"))!.DisplayName);

        // Moving Asha onto Ravi's digits is refused as a Conflict on update, as on create.
        var moved = await service.UpdateAsync(new UpdateCustomerRequest { Id = asha.Value.Id, DisplayName = "Asha", MobileNumber = "91 98765 43210" });
        Assert.Equal(ErrorType.Conflict, moved.Error.Type);
        // An id that was never created gives NotFound.
        Assert.Equal(ErrorType.NotFound, (await service.SetStatusAsync(Guid.NewGuid(), CustomerStatus.Inactive)).Error.Type);
    }

    [Fact]
    public async Task Upcoming_reminders_are_the_pending_steps_from_today_on_soonest_first()
    {
        var factory = await MigratedFactoryAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var workItemId = Guid.NewGuid();
        using (var db = factory.CreateDbContext())
        {
            var workflow = new WorkflowDefinition { Id = Guid.NewGuid(), ModuleType = "LIC", Name = "Renewal", PreferredSendTime = new TimeOnly(10, 0) };
            // The start date is five days ahead, so offsets -10, -5, 0 and +2 put the steps at
            // today-5, today, today+5 and today+7.
            foreach (var (sequence, offset) in new[] { (1, -10), (2, -5), (3, 0), (4, 2) })
            {
                workflow.Steps.Add(new WorkflowStepDefinition { Id = Guid.NewGuid(), Sequence = sequence, OffsetDays = offset, Name = $"Step {sequence}", ActionType = CommunicationProvider.WhatsAppApi });
            }

            var customer = new Customer { Id = Guid.NewGuid(), DisplayName = "Ravi", MobileNumber = "919876543210" };
            db.AddRange(workflow, customer, new WorkItem { Id = workItemId, CustomerId = customer.Id, ModuleType = "LIC", ReferenceNumber = "P-1", StartDate = today.AddDays(5), WorkflowDefinitionId = workflow.Id });
            await db.SaveChangesAsync();
        }

        // RefreshPendingInstanceAsync builds the pending occurrence for the given due date. It
        // must succeed before the query has any steps to read.
        Assert.True((await new ReminderEngine(factory).RefreshPendingInstanceAsync(workItemId, today.AddDays(5))).IsSuccess);
        // The argument caps the returned items at two.
        var summary = await new UpcomingReminderQuery(factory).GetUpcomingAsync(2);

        // Step 1 fell five days ago and will be skipped as a missed day, so it is not upcoming.
        Assert.Equal(new[] { "Step 2", "Step 3" }, summary.Items.Select(item => item.StepName));
        // The counts cover every pending step from today on, not only the two items returned. That
        // is one today (step 2) and two later (steps 3 and 4).
        Assert.Equal((1, 2), (summary.TodayCount, summary.FutureCount));
        Assert.Equal("P-1", summary.Next!.Reference);
    }

    private async Task<IDbContextFactory<DesktopDbContext>> MigratedFactoryAsync()
    {
        var connectionString = $"Data Source={_file}";
        // Migrations run on the file before any context opens it, so every test works on the
        // migrated schema.
        await DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString);
        return new FileDbContextFactory(connectionString);
    }

    /// <summary>
    /// Each call builds a new context on the same file. The caller disposes it, as the using block
    /// above does.
    /// </summary>
    private sealed class FileDbContextFactory(string connectionString) : IDbContextFactory<DesktopDbContext>
    {
        public DesktopDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<DesktopDbContext>().UseSqlite(connectionString).Options);
    }
}
