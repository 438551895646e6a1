/*
 * Drives the records screens end to end, with a fresh DesktopHost for each test. ShellAsync signs
 * in with one of two accounts, connects the WhatsApp API, completes onboarding and lands on the
 * app shell. Each test then works through view models and services and checks the outcome in the
 * local database or through the platform API client. The CA account covers filing types and work
 * items with filing codes; the other account covers policies, reminders, workflows and templates.
 * Helpers create customers and yearly policies and open new DbContext instances from the host's
 * factory, so each check reads saved state.
 */
using System.Net.Http.Headers;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The records jobs (home, customers, work items, filing types, workflows) as a user reaches them:
/// signed in against the stand-in, onboarding done, then the shell's view models and services as
/// AppHost joins them.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class RecordsJobTests
{
    /// <summary>
    /// The CA-module account; ShellAsync also sets a documents folder and finishes CA setup for
    /// this account only.
    /// </summary>
    private const string Ca = "ca@flowdesk.test";
    private const string Lic = "agent@flowdesk.test";
    /// <summary>
    /// Read once for the test class, so due dates and "today" checks in every test use the same
    /// day.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public void Catalogue_sync_stores_the_stand_in_catalogue_and_keeps_a_workflow_the_program_uploaded() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        // Reaching the shell has already filled the local caches, which the first block checks
        // before any explicit sync.
        await ShellAsync(host, Ca);
        using (var db = Db(host))
        {
            Assert.Equal(["GST", "ITR", "TDS"], await db.FilingTypeCache.Select(item => item.Code).OrderBy(code => code).ToListAsync());
            Assert.Equal(2, await db.Templates.CountAsync(item => !item.IsDeleted && item.ModuleType == "CA"));
            Assert.Equal(2, await db.WorkflowDefinitions.Where(item => item.Name == "GST monthly documents").SelectMany(item => item.Steps).CountAsync());
            Assert.Equal(4, await db.ModuleUiVocabularyCache.CountAsync(item => item.ModuleType == "CA"));
        }

        // Creates a filing type and its workflow locally; the work item below is linked to that
        // workflow.
        var created = await host.Get<ICaSetupOrchestrator>().CreateFilingWithWorkflowAsync(new CreateCaFilingWorkflowRequest
        {
            Code = "PF", Name = "Provident fund", DefaultDayOfMonth = 15, WorkflowName = "PF reminders",
            Steps = [new CaSetupNewStepDraft { Name = "Week before", OffsetDays = -7, TemplateContent = "Dear {{CustomerName}}, PF for {{Filing}} is due {{DueDate}}." }],
        });
        // The error message is passed, so a failed result shows why it failed.
        Assert.True(created.IsSuccess, created.IsFailure ? created.Error.Message : null);
        var customer = await CustomerAsync(host, "Ravi Kumar", "919876543210");
        // UpsertLicAsync with ModuleType CA and a filing code gives a CA work item tied to the new
        // filing type.
        var item = await host.Get<IWorkItemService>().UpsertLicAsync(new UpsertLicWorkItemRequest
        {
            ModuleType = "CA", CustomerId = customer, ReferenceNumber = "PFRAVI01", FilingTypeCode = "PF", Title = "Provident fund",
            NextDueDate = Today.AddMonths(1), DayOfMonth = 15,
        });
        Assert.True(item.IsSuccess);

        // A sync after the local creation must match the uploaded workflow rather than replace it.
        Assert.True((await host.Get<ICatalogSyncService>().SyncAsync()).IsSuccess);

        using var after = Db(host);
        var workflow = await after.WorkflowDefinitions.Include(definition => definition.Steps).SingleAsync(definition => definition.Name == "PF reminders" && !definition.IsDeleted);
        // The work item still points at the same workflow, with its one step and no local-change
        // flag, and the workflow now has a platform id.
        Assert.Equal((item.Value.WorkflowDefinitionId, 1, false), (workflow.Id, workflow.Steps.Count, workflow.IsLocallyModified));
        Assert.NotNull(workflow.SourcePlatformId);
        Assert.True(await after.FilingTypeCache.AnyAsync(filing => filing.Code == "PF" && !filing.IsLocallyModified));
    });

    [Fact]
    public void Home_and_dashboard_show_counts_upcoming_reminders_attention_and_the_month_cost() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var customer = await CustomerAsync(host, "Ravi Kumar", "919876543210");
        // P-100's first reminder (a week ahead, approved template) falls today; P-200 is due today, so
        // its week-before reminder was missed and its due-day one uses a draft template and fails.
        await PolicyAsync(host, customer, "P-100", Today.AddDays(7));
        await PolicyAsync(host, customer, "P-200", Today);
        // One queue pass handles every job that is due today.
        await host.Get<ICommunicationQueueProcessor>().ProcessDueJobsAsync();

        var home = host.Get<HomeViewModel>();
        await home.InitializeAsync();
        Assert.Null(home.ErrorMessage);
        // Both policies run on the one workflow.
        Assert.Equal("2 active work item(s) · 1 active workflow(s) of 1.", home.SummaryText);
        // The missed week-before reminder is logged as failed too.
        Assert.Equal($"This month · 1 sent · 2 failed · est. ₹{0.115m:N2}", home.MonthCostSummaryText);
        Assert.StartsWith("Next trigger: ", home.NextTriggerText);
        Assert.EndsWith("P-200 · Due date · 1 due today", home.NextTriggerText);
        // The missed reminder appears as a SkippedReminders attention item.
        Assert.Contains(home.AttentionItems, item => item.Code == "SkippedReminders");

        var dashboard = host.Get<DashboardViewModel>();
        await dashboard.InitializeAsync();
        // The dashboard's counts match the home screen, and its estimated cost equals the utility
        // rate.
        Assert.Equal((1, 2, 0.115m, 0.115m), (dashboard.SucceededCount, dashboard.FailedCount, dashboard.UtilityRateInr, dashboard.EstimatedCostInr));
        // P-200, due today, is listed before P-100, which is due in a week.
        Assert.Equal(["P-200", "P-100"], dashboard.UpcomingReminders.Select(reminder => reminder.Reference));
        Assert.True(dashboard.HasAttentionBanner);
    });

    [Fact]
    public void Customers_are_searched_paged_created_edited_and_refused_with_the_validator_message() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var detail = host.Get<CustomerDetailViewModel>();
        // A null parameter opens the detail for a new customer.
        await detail.ApplyParameterAsync(null);
        // Saving an empty form reports both field errors at once.
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Name is required.", "Mobile number is required."), (detail.DisplayNameError, detail.MobileNumberError));
        detail.DisplayName = "Ravi Kumar";
        // 33 characters, one more than the 32 allowed.
        detail.MobileNumber = new string('9', 33);
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Mobile number must be at most 32 characters.", detail.MobileNumberError);
        // Text with no digits gets the required-mobile message, as the general error rather than
        // the field error.
        detail.MobileNumber = "n/a";
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Mobile number is required.", detail.ErrorMessage);
        // Spaces and the plus are accepted; the list below shows the number stored as digits only.
        detail.MobileNumber = "+91 98765 43210";
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        await CustomerAsync(host, "Asha Rao", "919988776655");
        await CustomerAsync(host, "Meera Shah", "919812345678");

        var list = host.Get<CustomersViewModel>();
        // Three customers at two per page: two on page one and one on page two.
        list.PageSize = 2;
        await list.LoadAsync();
        Assert.Equal((3, 2), (list.TotalCount, list.Customers.Count));
        list.GoToNextPageCommand.Execute(null);
        await list.LoadAsync();
        var ravi = Assert.Single(list.Customers);
        Assert.Equal(("Ravi Kumar", "919876543210"), (ravi.DisplayName, ravi.MobileNumber));
        // Search matches part of a mobile number.
        list.SearchText = "98123";
        await list.SearchCommand.ExecuteAsync(null);
        Assert.Equal("Meera Shah", Assert.Single(list.Customers).DisplayName);

        await detail.ApplyParameterAsync(ravi.Id);
        detail.DisplayName = "Ravi K.";
        // The status is set by its enum name; the Inactive filter then finds only the edited
        // customer.
        detail.Status = nameof(CustomerStatus.Inactive);
        await detail.SaveCommand.ExecuteAsync(null);
        list.SearchText = string.Empty;
        list.StatusFilter = "Inactive";
        await list.LoadAsync();
        Assert.Equal("Ravi K.", Assert.Single(list.Customers).DisplayName);
    });

    [Fact]
    public void Work_items_are_created_edited_listed_completed_and_exported() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Ca);
        await CustomerAsync(host, "Ravi Kumar", "919876543210");
        await CustomerAsync(host, "Asha Rao", "919988776655");
        using (var db = Db(host))
        {
            // 500 more put Meera and Ravi past the first page of the customer picker.
            db.Customers.AddRange(Enumerable.Range(0, 500).Select(index => new Desktop.Infrastructure.Persistence.Entities.Customer { Id = Guid.NewGuid(), DisplayName = $"Bulk {index:000}", MobileNumber = $"91900000{index:0000}" }));
            await db.SaveChangesAsync();
        }

        var meera = await CustomerAsync(host, "Meera Shah", "919812345678");
        var detail = host.Get<WorkItemDetailViewModel>();
        foreach (var (customer, reference, frequency) in new[] { ("Ravi", "ABCDE1234F", "Monthly"), ("Asha", "ASHA0001G", "Monthly"), ("Asha", "ASHA0002G", "Yearly") })
        {
            await detail.ApplyParameterAsync(null);
            // Picks the customer whose display text starts with the given name.
            detail.SelectedCustomer = detail.Customers.Single(option => option.Display.StartsWith(customer));
            detail.ReferenceNumber = reference;
            detail.SelectedFilingType = detail.FilingTypes.Single(option => option.Code == "GST");
            (detail.PaymentFrequency, detail.DefaultMonth) = (frequency, 7);
            await detail.SaveCommand.ExecuteAsync(null);
            Assert.Null(detail.ErrorMessage);
        }

        var list = host.Get<WorkItemsViewModel>();
        list.PageSize = 2;
        await list.LoadAsync();
        Assert.Equal((3, 2), (list.TotalCount, list.WorkItems.Count));
        list.GoToNextPageCommand.Execute(null);
        await list.LoadAsync();
        Assert.Single(list.WorkItems);
        list.SearchText = "ASHA0002";
        await list.SearchCommand.ExecuteAsync(null);
        // Searching part of a reference finds the yearly item, whose due date is kept for the
        // check after the edit.
        var moved = Assert.Single(list.WorkItems).Id;
        var yearlyDue = (await host.Get<IWorkItemService>().GetByIdAsync(moved))!.NextDueDate;
        // Opened afresh, as the program opens each edit.
        var editor = host.Get<WorkItemDetailViewModel>();
        await editor.ApplyParameterAsync(moved);
        // Only the customer changes, so saving must not recompute the due date.
        editor.SelectedCustomer = editor.Customers.Single(option => option.Id == meera);
        await editor.SaveCommand.ExecuteAsync(null);
        var edited = (await host.Get<IWorkItemService>().GetByIdAsync(moved))!;
        // The yearly filing keeps its July due date through the edit.
        Assert.Equal((meera, yearlyDue, 7), (edited.CustomerId, edited.NextDueDate, yearlyDue.Month));
        list.SearchText = "ABCDE";
        await list.SearchCommand.ExecuteAsync(null);
        var ravi = Assert.Single(list.WorkItems);

        // The search text is unchanged, so the reload still shows only the one matching item.
        await list.LoadAsync();
        list.SelectedWorkItem = Assert.Single(list.WorkItems);
        // Marking paid completes the current workflow instance with reason DocumentsSubmitted, and
        // a pending instance is left for the same work item.
        Assert.True(await list.MarkPaidAsync());
        using (var db = Db(host))
        {
            Assert.Equal("DocumentsSubmitted", (await db.WorkflowInstances.SingleAsync(instance => instance.WorkItemId == ravi.Id && instance.Status == WorkflowInstanceStatus.Completed)).CompletionReason);
            Assert.True(await db.WorkflowInstances.AnyAsync(instance => instance.WorkItemId == ravi.Id && instance.Status == WorkflowInstanceStatus.Pending));
        }

        // The search is cleared so the export holds every work item.
        list.SearchText = string.Empty;
        var file = Path.Combine(host.Root, "filings.xlsx");
        Assert.True(await list.ExportAsync(file));
        using var workbook = new XLWorkbook(file);
        var rows = workbook.Worksheet(1).RowsUsed().Select(row => row.Cell(4).GetString()).ToList();
        // Column 4 holds the reference under the PAN / GSTIN header; the data rows are sorted
        // here, so export order is not checked.
        Assert.Equal(["PAN / GSTIN", "ABCDE1234F", "ASHA0001G", "ASHA0002G"], [rows[0], .. rows.Skip(1).OrderBy(text => text)]);
    });

    [Fact]
    public void Load_from_work_item_shows_the_found_rows_and_loads_the_chosen_one() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var policy = await PolicyAsync(host, await CustomerAsync(host, "Ravi Kumar", "919876543210"), "POL-1", Today.AddDays(10));
        // The dialog is given the LIC module and an empty field vocabulary.
        using var picker = new LoadFromWorkItemDialog(host.Get<IWorkItemService>(), "LIC", new Dictionary<string, ModuleUiFieldVocabulary>());
        picker.Show();
        var grid = picker.Controls.OfType<DataGridView>().Single();
        // The grid fills asynchronously after Show, so the test waits for a row.
        await DesktopHost.UntilAsync(() => Task.FromResult(grid.Rows.Count > 0));

        // The first three cells are the reference, the customer name and the mobile number.
        Assert.Equal(["POL-1", "Ravi Kumar", "919876543210"], grid.Rows[0].Cells.Cast<DataGridViewCell>().Take(3).Select(cell => cell.FormattedValue));
        // Clicking Load sets SelectedWorkItemId to the chosen row's work item.
        picker.Controls.OfType<Button>().Single(button => button.Text == "Load").PerformClick();
        Assert.Equal(policy, picker.SelectedWorkItemId);
    });

    [Fact]
    public void Filing_types_are_toggled_edited_and_created_by_the_wizard_and_reach_the_stand_in() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Ca);
        var list = host.Get<FilingTypesViewModel>();
        await list.LoadAsync();
        Assert.Equal(["GST", "ITR", "TDS"], list.FilingTypes.Select(row => row.Code).OrderBy(code => code));
        list.SelectedFilingType = list.FilingTypes.Single(row => row.Code == "TDS");
        // Toggling an active filing type deactivates it on the platform, read back through the API
        // client.
        await list.ToggleActiveCommand.ExecuteAsync(null);
        Assert.False((await PlatformFilingTypeAsync(host, "TDS")).IsActive);

        var detail = host.Get<FilingTypeDetailViewModel>();
        await detail.ApplyParameterAsync(list.FilingTypes.Single(row => row.Code == "ITR").Id);
        detail.Name = "Income tax return (ITR)";
        detail.DayOfMonth = 30;
        // The save reaches the platform, where the read-back shows the new name and day alongside
        // a default month of 7.
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        var itr = await PlatformFilingTypeAsync(host, "ITR");
        Assert.Equal(("Income tax return (ITR)", 7, 30), (itr.Name, itr.DefaultMonth, itr.DefaultDayOfMonth));

        var wizard = host.Get<NewFilingTypeWizardViewModel>();
        using var view = new NewFilingTypeWizardView(wizard);
        // Navigating to the view binds it to the wizard, so the Submit button's Enabled state
        // follows the view model.
        view.OnNavigatedTo(null);
        (wizard.FilingCode, wizard.FilingName, wizard.WorkflowName) = ("PF", "Provident fund", "PF reminders");
        // Moves from the filing details to the steps.
        await wizard.GoNextCommand.ExecuteAsync(null);
        // Submit follows the template text, emptied and typed again.
        var message = wizard.TemplateContent;
        wizard.TemplateContent = " ";
        Assert.False(DesktopHost.Button(view, "Submit template").Enabled);
        wizard.TemplateContent = message;
        Assert.True(DesktopHost.Button(view, "Submit template").Enabled);
        // Submits each step's template and advances until the wizard leaves the steps; the profile
        // check below shows three steps were created.
        while (wizard.IsStepsStep)
        {
            await wizard.SubmitTemplateCommand.ExecuteAsync(null);
            await wizard.GoNextCommand.ExecuteAsync(null);
            Assert.Null(wizard.ErrorMessage);
        }

        Assert.True(wizard.IsCompleteStep);
        Assert.True((await PlatformFilingTypeAsync(host, "PF")).IsActive);
        // The wizard's workflow reaches the platform as a reminder profile for PF.
        var profiles = await host.Get<PlatformApiClient>().GetAsync<IReadOnlyList<ReminderProfileDto>>("/api/v1/reminder-profiles");
        Assert.Equal(("PF", 3), profiles.Value.Where(profile => profile.Name == "PF reminders").Select(profile => (profile.FilingTypeCode, profile.Steps.Count)).Single());
    });

    [Fact]
    public void Workflow_steps_are_edited_and_saved_as_the_stand_in_reminder_profile() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var list = host.Get<WorkflowsViewModel>();
        await list.LoadAsync();
        var workflow = Assert.Single(list.Workflows);
        // The account starts with one workflow of two steps.
        Assert.Equal(("Premium due reminders", 2), (workflow.Name, workflow.StepCount));

        var detail = host.Get<WorkflowDetailViewModel>();
        await detail.ApplyParameterAsync(workflow.Id);
        // Adds a third step three days after the due date, on the API channel.
        Assert.True(await detail.AddStepAsync("After due", 3, true, CommunicationProvider.WhatsAppApi, "Dear {{CustomerName}}, your premium is overdue."));
        // Steps[1], the Due date step, moves to an offset of -1; the saved order is still
        // week-before, due date, after due.
        detail.Steps[1].OffsetDays = -1;
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);

        var profile = Assert.Single((await host.Get<PlatformApiClient>().GetAsync<IReadOnlyList<ReminderProfileDto>>("/api/v1/reminder-profiles")).Value);
        Assert.Equal([(-7, "One week before"), (-1, "Due date"), (3, "After due")], profile.Steps.OrderBy(step => step.Sequence).Select(step => (step.OffsetDays, step.Name)));
        // The saved profile is at version 2.
        Assert.Equal(2, profile.Version);
    });

    [Fact]
    public void Templates_are_listed_created_edited_and_deleted() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var templates = host.Get<TemplatesViewModel>();
        await templates.LoadAsync();
        // The account starts with two templates.
        Assert.Equal(["lic_premium_due", "lic_premium_final"], templates.Templates.Select(item => item.Code));

        var request = new UpsertDesktopTemplateRequest { Code = "lic_birthday", Name = "Birthday", Content = "Happy birthday {{CustomerName}}!", Channel = CommunicationProvider.WhatsApp };
        // SaveAsync without an Id creates a template; the next call, with the Id, updates that
        // same template.
        Assert.True(await templates.SaveAsync(request));
        var id = templates.Templates.Single(item => item.Code == "lic_birthday").Id;
        Assert.True(await templates.SaveAsync(new UpsertDesktopTemplateRequest { Id = id, Code = request.Code, Name = "Birthday wishes", Content = request.Content, Channel = request.Channel }));
        Assert.Equal("Birthday wishes", templates.Templates.Single(item => item.Id == id).Name);

        templates.SelectedTemplate = templates.Templates.Single(item => item.Id == id);
        // Soft delete: the template leaves the list but stays in the database, flagged IsDeleted.
        Assert.True(await templates.SoftDeleteSelectedAsync());
        Assert.DoesNotContain(templates.Templates, item => item.Id == id);
        Assert.True((await Db(host).Templates.SingleAsync(item => item.Id == id)).IsDeleted);
    });

    [Fact]
    public void Reminder_history_filters_retries_a_failed_step_and_marks_the_occurrence_completed() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var customer = await CustomerAsync(host, "Ravi Kumar", "919876543210");
        var policy = await PolicyAsync(host, customer, "P-100", Today.AddDays(7));
        // A revoked Cloud API token fails today's reminder on every attempt the queue makes.
        var connection = host.Get<IWhatsAppConnectionService>();
        connection.SaveAccessToken("revoked-token");
        var queue = host.Get<ICommunicationQueueProcessor>();
        // Three passes use up the attempts, which leaves the step failed.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await queue.ProcessDueJobsAsync();
        }

        var logs = host.Get<WorkflowLogsViewModel>();
        logs.StatusFilter = nameof(WorkflowStepInstanceStatus.Failed);
        await logs.LoadAsync();
        logs.SelectedRow = Assert.Single(logs.Rows);
        // A failed row shows its step name and "Failed — retry".
        Assert.Equal(("One week before", "Failed — retry"), (logs.SelectedRow.StepName, logs.SelectedRow.SendStatusDisplay));
        // FromDueDate filters on the occurrence's due date; one day past the policy's due date
        // excludes it.
        logs.FromDueDate = Today.AddDays(8);
        await logs.LoadAsync();
        Assert.Empty(logs.Rows);

        logs.FromDueDate = Today;
        await logs.LoadAsync();
        logs.SelectedRow = Assert.Single(logs.Rows);
        // Retry is available for the selected failed row.
        Assert.True(logs.CanRetryFailedStep);
        connection.SaveAccessToken("stub-graph-token");
        // Retries with the accepted token; the next pass sends the week-before step, while the
        // due-date step is still waiting.
        await logs.RetryFailedStepAsync();
        await queue.ProcessDueJobsAsync();
        logs.StatusFilter = "All";
        await logs.LoadAsync();
        Assert.Equal(["Sent via WhatsApp API", "Waiting to send"], logs.Rows.OrderBy(row => row.Sequence).Select(row => row.SendStatusDisplay));

        logs.SelectedRow = logs.Rows.First();
        // Marking completed closes the workflow instance with reason Paid.
        await logs.MarkCompletedAsync();
        Assert.Null(logs.ErrorMessage);
        using var db = Db(host);
        Assert.Equal("Paid", (await db.WorkflowInstances.SingleAsync(instance => instance.WorkItemId == policy && instance.Status == WorkflowInstanceStatus.Completed)).CompletionReason);
    });

    [Fact]
    public void Settings_back_up_and_restore_the_database_and_keep_the_start_and_update_switches() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ShellAsync(host, Lic);
        var settings = host.Get<SystemSettingsViewModel>();
        await settings.InitializeAsync();
        var backup = Path.Combine(host.Root, "backup.db");
        // The backup is taken before a customer is added, so restoring it leaves no customers.
        Assert.True(await settings.BackupDatabaseAsync(backup));
        await CustomerAsync(host, "After Backup", "919000000001");
        Assert.True(await settings.RestoreDatabaseAsync(backup));
        Assert.False(await Db(host).Customers.AnyAsync());

        var shortcuts = host.Get<IDesktopShortcutService>();
        // The current auto-start state is read first and put back in finally, so the test does not
        // leave it changed.
        var wasOn = shortcuts.IsAutoStartEnabled();
        try
        {
            settings.StartOnWindowsSignIn = !wasOn;
            settings.SaveAutoStartCommand.Execute(null);
            Assert.Equal(!wasOn, shortcuts.IsAutoStartEnabled());
        }
        finally
        {
            shortcuts.SetAutoStart(wasOn);
        }

        // Turning off automatic checks is stored as the string "false" under
        // Updates.AutoCheckEnabled.
        settings.CheckForUpdatesAutomatically = false;
        await settings.SaveAutoCheckPreferenceCommand.ExecuteAsync(null);
        Assert.Equal("false", await host.Get<SELSAREN.Desktop.Infrastructure.Persistence.IAppSettingsStore>().GetAsync("Updates.AutoCheckEnabled"));
    });

    /// <summary>
    /// Signs in and finishes onboarding as a user does (the stand-in's Cloud API account, workflow
    /// mode, CA setup marked done), leaving the program on its shell.
    /// </summary>
    private static async Task ShellAsync(DesktopHost host, string email)
    {
        var navigation = host.Get<INavigationService>();
        // Navigation is bound to the main form's content host before any screen is shown.
        navigation.Initialize(host.Get<MainForm>().ContentHost);
        var login = await host.Get<IAuthenticationService>().LoginAsync(email, "Passw0rd!");
        // The login result is applied to the session before startup continues.
        await host.Get<ISessionService>().ApplyAuthenticationAsync(login.Value, email);
        var startup = host.Get<IAppStartupService>();
        Assert.True((await startup.ContinueAfterLoginAsync()).IsSuccess);
        var connection = host.Get<IWhatsAppConnectionService>();
        // Saves the account ids and token; TestAndEnableAsync must then succeed for the API
        // channel to be enabled.
        await connection.SaveIdsAsync("200000000000001", "100000000000001");
        connection.SaveAccessToken("stub-graph-token");
        Assert.True((await connection.TestAndEnableAsync()).IsSuccess);
        var onboarding = host.Get<IWhatsAppApiOnboardingService>();
        // Chooses workflow messaging mode and then completes API onboarding.
        await onboarding.SetMessagingModeAsync(WhatsAppApiMessagingMode.Workflow);
        await onboarding.CompleteAsync();
        // Only the CA account needs a documents folder and completed CA setup.
        if (email == Ca)
        {
            var setup = host.Get<ICaSetupOrchestrator>();
            await setup.SetDocumentsRootAsync(Path.Combine(host.Root, "documents"));
            await setup.MarkSetupCompleteAsync();
        }

        // After licensing, navigation must land on the app shell.
        await startup.ContinueAfterLicensingAsync();
        Assert.Equal(typeof(AppShellView), navigation.CurrentViewType);
    }

    /// <summary>
    /// A new context on each call, so every read sees what the services have saved.
    /// </summary>
    private static DesktopDbContext Db(DesktopHost host) => host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContext();

    private static async Task<Guid> CustomerAsync(DesktopHost host, string name, string mobile) =>
        (await host.Get<ICustomerService>().CreateAsync(new CreateCustomerRequest { DisplayName = name, MobileNumber = mobile, Status = CustomerStatus.Active })).Value.Id;

    /// <summary>
    /// Creates a yearly policy with a fixed amount and fails the test with the service's message if
    /// it is refused.
    /// </summary>
    private static async Task<Guid> PolicyAsync(DesktopHost host, Guid customer, string reference, DateOnly due)
    {
        var result = await host.Get<IWorkItemService>().UpsertLicAsync(new UpsertLicWorkItemRequest
        {
            CustomerId = customer, ReferenceNumber = reference, Title = "Jeevan Anand", NextDueDate = due, PaymentFrequency = "Yearly", Amount = 12500m,
        });
        Assert.True(result.IsSuccess, result.IsFailure ? result.Error.Message : null);
        return result.Value.Id;
    }

    /// <summary>
    /// Reads filing types from the platform API rather than the local cache.
    /// </summary>
    private static async Task<FilingTypeDto> PlatformFilingTypeAsync(DesktopHost host, string code) =>
        (await host.Get<PlatformApiClient>().GetAsync<IReadOnlyList<FilingTypeDto>>("/api/v1/filing-types")).Value.Single(item => item.Code == code);
}
