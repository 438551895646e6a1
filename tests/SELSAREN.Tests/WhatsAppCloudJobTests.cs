/*
 * Runs the WhatsApp Cloud API jobs end to end, each test on the shared UI thread through
 * RunOnUiThread with a DesktopHost of its own. Most tests sign in through the login view model,
 * which starts the host and points navigation at the main form, then store the seeded connection
 * before acting through view models, services or the provider. Each test checks the outcome twice:
 * in the program's own state (settings, database, files, navigation) and in what the stub server
 * recorded under its /stub routes. Inbound messages arrive either as webhooks posted to the stub
 * for the program's poller to fetch, or as envelopes handed straight to the processor.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.CaSetup;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.Providers;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Services.Documents;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The WhatsApp Cloud API jobs as a user runs them, through the program's own view models and
/// services against the platform/Graph stand-in, and the rules under them the rule tests do not reach.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class WhatsAppCloudJobTests
{
    /// <summary>
    /// The ids and token ConnectSeededAsync stores and that Account searches the stub's accounts
    /// by; Mobile is the customer number CreateFilingAsync saves and the number inbound messages
    /// come from.
    /// </summary>
    private const string SeededPhone = "200000000000001", SeededWaba = "100000000000001", SeededToken = "stub-graph-token", Mobile = "919800000001";

    /// <summary>
    /// No sign-in here: the settings view model is driven directly, first with a blank phone number
    /// id, then with the full seeded connection, then disconnected.
    /// </summary>
    [Fact]
    public void Settings_save_test_and_disconnect_the_connection_and_refuse_a_blank_phone_number_id() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        var settings = host.Get<SystemSettingsViewModel>();
        await settings.InitializeAsync();
        (settings.WhatsAppPhoneNumberId, settings.WhatsAppWabaId, settings.WhatsAppAccessToken) = (" ", SeededWaba, SeededToken);

        // A phone number id of a single space counts as missing, so the test is refused with the
        // required-fields message.
        Assert.False(await settings.TestConnectionAsync());
        Assert.Equal("WhatsApp access token, WABA ID, and Phone Number ID are required.", settings.ErrorMessage);
        settings.WhatsAppPhoneNumberId = SeededPhone;
        await settings.SaveCommand.ExecuteAsync(null);
        var saved = await host.Get<IWhatsAppConnectionService>().GetStatusAsync();
        // One tuple compares the stored status with the token held in the credential store, so a
        // mismatch in any of the four shows in a single failure.
        Assert.Equal((true, SeededPhone, SeededWaba, SeededToken), (saved.IsConnected, saved.PhoneNumberId, saved.WabaId, host.Get<IWhatsAppApiCredentialStore>().GetAccessToken()));
        Assert.True(await settings.TestConnectionAsync());
        // The stub's account record shows what the connection test did on the Graph side: it
        // subscribed the account and registered the phone.
        var account = await Account(host, SeededWaba);
        Assert.Equal((true, true, "Inbound documents: listening"),
            (account.GetProperty("subscribed").GetBoolean(), account.GetProperty("registered").GetBoolean(), settings.InboundStatus));

        await settings.DisconnectWhatsAppAsync();

        var status = await host.Get<IWhatsAppConnectionService>().GetStatusAsync();
        // Disconnecting clears the token and both ids, and the stub's account is no longer
        // subscribed.
        Assert.Equal((false, null, null), (status.HasAccessToken, status.PhoneNumberId, status.WabaId));
        Assert.False((await Account(host, SeededWaba)).GetProperty("subscribed").GetBoolean());
    });

    [Fact]
    public void Connect_with_Meta_completes_the_signup_dialog_and_stores_the_new_ids_and_token() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await SignInAsync(host, "ca@flowdesk.test");
        var settings = host.Get<SystemSettingsViewModel>();

        // The main form is passed as the owner of the sign-up flow; the ids it produces are not
        // known in advance.
        await settings.ConnectWithMetaAsync(host.Get<MainForm>());

        var status = await host.Get<IWhatsAppConnectionService>().GetStatusAsync();
        // The expected phone id and token are read back from the stub's record of the account that
        // sign-up created, found by the WABA id the program stored.
        var account = await Account(host, status.WabaId!);
        Assert.Equal((account.GetProperty("phoneNumberId").GetString(), account.GetProperty("accessToken").GetString(), true),
            (status.PhoneNumberId, host.Get<IWhatsAppApiCredentialStore>().GetAccessToken(), account.GetProperty("subscribed").GetBoolean()));
        Assert.Equal("WhatsApp Business connected. Inbound documents are listening.", settings.StatusMessage);
        // SignInAsync started the hosted services, so they are stopped before the host is disposed
        // at the end of the block.
        await host.Host.StopAsync();
    });

    [Fact]
    public void Templates_are_approved_after_refresh_and_a_rejected_one_shows_its_reason() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await SignInAsync(host, "ca@flowdesk.test");
        await ConnectSeededAsync(host);
        var templates = host.Get<TemplatesViewModel>();

        // The second body carries the text that the assertions below expect to come back Rejected
        // with INVALID_FORMAT; the first is expected to be approved.
        foreach (var (code, body) in new[] { ("gst_due", "Dear {{CustomerName}}, GST is due."), ("gst_bad", "Dear {{CustomerName}}, REJECTME") })
        {
            await templates.SaveAsync(new UpsertDesktopTemplateRequest { Code = code, Name = code, Content = body, Channel = CommunicationProvider.WhatsApp });
            templates.SelectedTemplate = templates.Templates.Single(item => item.Code == code);
            // ErrorMessage is the assertion's message, so a failed submit reports the view model's
            // reason.
            Assert.True(await templates.SubmitSelectedAsync(), templates.ErrorMessage);
            // Refreshes at most five times while the status is still Pending; a template that
            // never leaves Pending fails the assertions below.
            for (var tries = 0; templates.SelectedTemplate.ApprovalStatus == nameof(WhatsAppApprovalStatus.Pending) && tries < 5; tries++)
                await templates.RefreshSelectedAsync();
        }

        var rows = templates.Templates.ToDictionary(item => item.Code);
        Assert.Equal((nameof(WhatsAppApprovalStatus.Approved), null), (rows["gst_due"].ApprovalStatus, rows["gst_due"].RejectionReason));
        Assert.Equal((nameof(WhatsAppApprovalStatus.Rejected), "INVALID_FORMAT"), (rows["gst_bad"].ApprovalStatus, rows["gst_bad"].RejectionReason));

        // In another language the approved template is submitted again, in that language.
        await templates.SaveAsync(new UpsertDesktopTemplateRequest { Id = rows["gst_due"].Id, Code = "gst_due", Name = "gst_due", Language = "hi", Content = "Dear {{CustomerName}}, GST is due.", Channel = CommunicationProvider.WhatsApp });
        templates.SelectedTemplate = templates.Templates.Single(item => item.Code == "gst_due");
        Assert.True(await templates.SubmitSelectedAsync(), templates.ErrorMessage);
        // The stub's template log is raw JSON; the substring checks that the resubmission carried
        // the same name with the new language code.
        Assert.Contains("\"name\":\"gst_due\",\"language\":\"hi\"", await host.Stub().GetStringAsync("stub/graph/templates"));
        await host.Host.StopAsync();
    });

    [Fact]
    public void Work_item_detail_creates_the_customers_WhatsApp_group_and_keeps_its_id() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await SignInAsync(host, "ca@flowdesk.test");
        await ConnectSeededAsync(host);

        // With createGroup true the detail screen creates the group before saving, so the group id
        // can be kept on the saved work item.
        var workItemId = await CreateFilingAsync(host, createGroup: true);

        var group = Assert.Single((await host.Stub().GetFromJsonAsync<JsonElement>("stub/graph/groups")).EnumerateArray());
        // The group subject is the work item's reference number, and the customer's mobile is its
        // only participant.
        Assert.Equal(("27AAAPL1234C1Z5", Mobile), (group.GetProperty("subject").GetString(), Assert.Single(group.GetProperty("participants").EnumerateArray()).GetString()));
        // A fresh context from the factory reads what the save committed, not any tracked copy.
        using var db = host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContext();
        Assert.Equal(group.GetProperty("id").GetString(), db.WorkItems.Single(item => item.Id == workItemId).WhatsAppGroupId);
        await host.Host.StopAsync();
    });

    [Fact]
    public void Inbound_document_is_filed_by_month_and_client_and_a_SUBMITTED_reply_completes_the_occurrence() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        var settingsStore = host.Get<IAppSettingsStore>();
        // Stored before SignInAsync starts the host, so the one-second poll interval is already
        // set when the hosted services start.
        await settingsStore.SetAsync(AppSettingsStore.WhatsAppInboundPollSecondsKey, "1");
        await SignInAsync(host, "ca@flowdesk.test");
        await ConnectSeededAsync(host);
        // The documents root sits under the host's temp Root, so Dispose removes any filed
        // documents with it.
        var root = Path.Combine(host.Root, "documents");
        await settingsStore.SetAsync(AppSettingsStore.DocumentsRootFolderKey, root);
        var workItemId = await CreateFilingAsync(host, createGroup: false);
        using var stub = host.Stub();

        // The PDF is uploaded to the stub's media store first, because the document message refers
        // to it only by media id.
        await FeedAsync(stub, DocumentMessage(await UploadMediaAsync(stub, "GST March.pdf")));
        // The expected path comes from the same DocumentPathBuilder the program uses, from the
        // root, the customer's name, the current time and the file name.
        var expected = DocumentPathBuilder.Build(root, "Asha Rao", DateTime.Now, "GST March.pdf");
        // UntilAsync checks every 100 ms for up to ten seconds while the poller fetches, downloads
        // and files the document.
        Assert.True(await DesktopHost.UntilAsync(() => Task.FromResult(File.Exists(expected))), "The document was not filed.");
        // The reply is lower case with spaces around it, and the test expects it still to complete
        // the open occurrence.
        await FeedAsync(stub, $$$"""{"from":"{{{Mobile}}}","id":"wamid.TXT1","type":"text","text":{"body":" submitted "}}""");

        var factory = host.Get<IDbContextFactory<DesktopDbContext>>();
        // Each check opens a new context so it sees the status the processor committed since the
        // last check.
        Assert.True(await DesktopHost.UntilAsync(async () =>
        {
            using var db = factory.CreateDbContext();
            return await db.WorkflowInstances.AnyAsync(instance => instance.WorkItemId == workItemId && instance.Status == WorkflowInstanceStatus.Completed);
        }), "The open occurrence was not completed.");
        // The filed bytes equal what UploadMediaAsync posted, so the media was downloaded
        // unchanged.
        Assert.Equal("%PDF-1.4 GST March.pdf", File.ReadAllText(expected));
        await host.Host.StopAsync();
    });

    [Fact]
    public void Onboarding_wizard_from_first_run_connects_imports_gets_a_template_approved_and_opens_the_shell() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        // This account has no completed onboarding, so sign-in routes to the onboarding wizard
        // instead of the shell.
        var navigation = await SignInAsync(host, "agent@flowdesk.test");
        Assert.Equal(typeof(WhatsAppApiOnboardingView), navigation.CurrentViewType);
        var wizard = host.Get<WhatsAppApiOnboardingViewModel>();
        await wizard.InitializeAsync();
        var sample = Path.Combine(host.Root, "sample.csv");
        // The CSV header gives the template its placeholders in column order, as the expected
        // template body shows.
        File.WriteAllText(sample, $"Client Name,Mobile,Due Date\nAsha Rao,{Mobile},03_2024\n");

        (wizard.WhatsAppPhoneNumberId, wizard.WhatsAppWabaId, wizard.WhatsAppAccessToken) = (SeededPhone, SeededWaba, SeededToken);
        // The test must succeed before Next leaves the Connect step; the last test shows the
        // wizard stays there otherwise.
        await wizard.TestConnectionCommand.ExecuteAsync(null);
        await wizard.GoNextCommand.ExecuteAsync(null);
        wizard.SelectedMessagingMode = WhatsAppApiMessagingMode.AdHoc;
        await wizard.GoNextCommand.ExecuteAsync(null);
        await wizard.SetFilePathAsync(sample);
        await wizard.GoNextCommand.ExecuteAsync(null);
        Assert.Equal((WhatsAppApiOnboardingStep.Template, "Hello {{Client Name}} {{Mobile}} {{Due Date}}."), (wizard.CurrentStep, wizard.TemplateBody));
        await wizard.SubmitTemplateCommand.ExecuteAsync(null);
        // Refreshes at most five times until the wizard reaches its get-started step, which
        // follows template approval.
        for (var tries = 0; !wizard.IsGetStartedStep && tries < 5; tries++)
            await wizard.RefreshTemplateStatusCommand.ExecuteAsync(null);
        await wizard.GetStartedCommand.ExecuteAsync(null);

        Assert.Null(wizard.ErrorMessage);
        Assert.Equal(typeof(AppShellView), navigation.CurrentViewType);
        Assert.True(await host.Get<IWhatsAppApiOnboardingService>().IsCompleteAsync());
        // On WhatsApp the named placeholders become numbered ones in the order they appear: Client
        // Name is 1, Mobile is 2, Due Date is 3.
        Assert.Contains("\"Hello {{1}} {{2}} {{3}}.\"", await host.Stub().GetStringAsync("stub/graph/templates"));
        await host.Host.StopAsync();
    });

    [Fact]
    public void Ca_setup_wizard_runs_from_first_run_into_the_shell_and_again_when_reopened_from_the_shell() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        // Onboarding is marked complete and the connection stored before sign-in, so routing skips
        // onboarding and opens the CA setup wizard.
        await host.Get<IWhatsAppApiOnboardingService>().CompleteAsync();
        await ConnectSeededAsync(host);
        var navigation = await SignInAsync(host, "ca@flowdesk.test");
        Assert.Equal(typeof(CaSetupView), navigation.CurrentViewType);

        await WalkCaSetupAsync(host, parameter: null);
        Assert.Equal(typeof(AppShellView), navigation.CurrentViewType);
        var settingsStore = host.Get<IAppSettingsStore>();
        // The walk set the documents root to host.Root; the keywords setting is never typed, so
        // the stored value comes from the wizard itself.
        Assert.Equal((host.Root, "SUBMITTED, DONE"), (await settingsStore.GetAsync(AppSettingsStore.DocumentsRootFolderKey), await settingsStore.GetAsync(AppSettingsStore.CaDocumentSubmittedKeywordsKey)));

        // Storing null clears the completion stamp, which lets the shell reopen the wizard.
        await settingsStore.SetAsync(AppSettingsStore.CaSetupCompletedUtcKey, null);
        var shell = host.Get<AppShellViewModel>();
        await shell.InitializeAsync();
        shell.GoCaSetupCommand.Execute(null);
        Assert.Equal(typeof(CaSetupView), navigation.CurrentViewType);
        // Opened from the shell with the "reopen" parameter, finishing returns to HomeView instead
        // of the shell view.
        await WalkCaSetupAsync(host, "reopen");

        Assert.Equal(typeof(HomeView), navigation.CurrentViewType);
        Assert.False(string.IsNullOrEmpty(await settingsStore.GetAsync(AppSettingsStore.CaSetupCompletedUtcKey)));
        await host.Host.StopAsync();
    });

    [Fact]
    public void Template_send_to_a_group_renders_on_Graph_and_an_unapproved_template_becomes_a_provider_exception() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ConnectSeededAsync(host);
        // The provider is used directly, with no sign-in, so only the stored connection is
        // involved.
        var provider = host.Get<WhatsAppApiProvider>();
        var groupId = await provider.CreateGroupAsync("GST clients", [Mobile]);
        // The mapper turns the template name, approval status, language, placeholder names and
        // values into the message metadata the provider sends from.
        var metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
            "ca_gst_documents", WhatsAppApprovalStatus.Approved, "en", ["ClientName", "Period", "DueDate"],
            new Dictionary<string, object> { ["ClientName"] = "Asha", ["Period"] = "03_2024", ["DueDate"] = "11 Apr" });
        // Both the metadata and the "group:" prefix on the recipient mark this as a group send.
        metadata["RecipientType"] = "group";
        var message = new OutboundMessage { Recipient = "group:" + groupId, Body = "rendered", ProviderName = "WhatsAppApi", Metadata = metadata };

        await provider.SendAsync(message);
        // The same message is resent with a template name the stub does not know, so the second
        // send fails on Graph.
        metadata["MetaTemplateName"] = "not_on_meta";
        var failure = await Assert.ThrowsAsync<ProviderException>(() => provider.SendAsync(message));

        // Only one message is logged, so the failed send left no record on the stub.
        var sent = Assert.Single((await host.Stub().GetFromJsonAsync<JsonElement>("stub/graph/messages")).EnumerateArray());
        // The stub renders the approved template with the three values in placeholder order; the
        // "rendered" body is not what is checked.
        Assert.Equal((groupId, "group", "Dear Asha, please share the invoices and books required for 03_2024 by 11 Apr. Reply SUBMITTED when the documents have been sent."),
            (sent.GetProperty("to").GetString(), sent.GetProperty("recipientType").GetString(), sent.GetProperty("renderedText").GetString()));
        // The provider exception carries Graph's error text as its message.
        Assert.Equal("Send template message: template name (not_on_meta) does not exist in en", failure.Message);
    });

    [Fact]
    public void Inbound_from_an_unknown_sender_is_skipped_and_a_document_without_a_documents_root_is_left_for_the_next_poll() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await SignInAsync(host, "ca@flowdesk.test");
        await ConnectSeededAsync(host);
        // No documents root is set in this test, unlike the filing test above.
        await CreateFilingAsync(host, createGroup: false);
        var processor = host.Get<WhatsAppInboundMessageProcessor>();
        using var stub = host.Stub();
        var document = DocumentMessage(await UploadMediaAsync(stub, "GST March.pdf"));

        // Only the sender number changes, since Mobile appears only in the message's from field;
        // an unknown sender is passed over without an error.
        await processor.ProcessAsync(Envelope(document.Replace(Mobile, "919999999999")));
        // A known sender's document with no documents root throws, so the envelope can be taken up
        // again on a later poll.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => processor.ProcessAsync(Envelope(document)));

        Assert.Equal("Set the documents root folder and connect WhatsApp before inbound documents can be saved.", error.Message);
        using var db = host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContext();
        // Neither message produced an attachment row.
        Assert.Empty(db.WorkItemAttachments);
        await host.Host.StopAsync();
    });

    [Fact]
    public void Registering_again_with_another_two_step_PIN_is_reported_as_a_PIN_mismatch() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await ConnectSeededAsync(host);
        var connection = host.Get<IWhatsAppConnectionService>();

        // The first registration succeeds and stores a two-step PIN in the credential store.
        Assert.True((await connection.TestAndEnableAsync()).IsSuccess);
        host.Get<IWhatsAppApiCredentialStore>().ClearTwoStepPin();
        // With the stored PIN cleared, the next registration no longer matches the PIN the stub
        // already holds.
        var mismatch = await connection.TestAndEnableAsync();

        Assert.Equal(("whatsapp_pin_mismatch", "Two step verification PIN Mismatch"), (mismatch.Error.Code, mismatch.Error.Message));
    });

    [Fact]
    public void Onboarding_does_not_leave_the_connect_step_until_WhatsApp_is_connected() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        var wizard = host.Get<WhatsAppApiOnboardingViewModel>();
        await wizard.InitializeAsync();
        // Only the phone number id is filled in and no connection test is run.
        wizard.WhatsAppPhoneNumberId = SeededPhone;

        await wizard.GoNextCommand.ExecuteAsync(null);

        Assert.Equal((WhatsAppApiOnboardingStep.Connect, "Connect WhatsApp Business API before continuing."), (wizard.CurrentStep, wizard.ErrorMessage));
    });

    /// <summary>Signs in through the login screen's view model, so startup routing runs as after a real sign-in.</summary>
    private static async Task<INavigationService> SignInAsync(DesktopHost host, string email)
    {
        // Starts the host's services and gives navigation the main form's content host before
        // sign-in, so routing after login has somewhere to show its view.
        await host.Host.StartAsync();
        var navigation = host.Get<INavigationService>();
        navigation.Initialize(host.Get<MainForm>().ContentHost);
        var login = host.Get<LoginViewModel>();
        (login.Email, login.Password) = (email, "Passw0rd!");
        await login.SignInCommand.ExecuteAsync(null);
        // A failed login shows up here and not later as a wrong view.
        Assert.Null(login.ErrorMessage);
        return navigation;
    }

    /// <summary>
    /// Stores the seeded token and ids without testing or subscribing, as a connection the wizard
    /// would have saved.
    /// </summary>
    private static async Task ConnectSeededAsync(DesktopHost host)
    {
        var connection = host.Get<IWhatsAppConnectionService>();
        connection.SaveAccessToken(SeededToken);
        await connection.SaveIdsAsync(SeededPhone, SeededWaba);
    }

    /// <summary>A GST filing for Asha Rao saved from the work item detail screen, as in the CA module.</summary>
    private static async Task<Guid> CreateFilingAsync(DesktopHost host, bool createGroup)
    {
        // The customer must exist before the work item is saved, and its mobile is the number
        // groups and inbound messages use.
        await host.Get<ICustomerService>().CreateAsync(new CreateCustomerRequest { DisplayName = "Asha Rao", MobileNumber = Mobile, Status = CustomerStatus.Active });
        var detail = host.Get<WorkItemDetailViewModel>();
        // A null parameter opens the detail screen for a new work item.
        await detail.ApplyParameterAsync(null);
        detail.ReferenceNumber = "27AAAPL1234C1Z5";
        if (createGroup)
            await detail.CreateWhatsAppGroupAsync();
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        using var db = host.Get<IDbContextFactory<DesktopDbContext>>().CreateDbContext();
        // Single holds because each host starts with its own empty database and this helper is
        // called at most once per test.
        return db.WorkItems.Single().Id;
    }

    /// <summary>Walks every step with Next, and Submit to WhatsApp where the screen shows it, skips a custom filing type and finishes.</summary>
    private static async Task WalkCaSetupAsync(DesktopHost host, object? parameter)
    {
        var wizard = host.Get<CaSetupViewModel>();
        // The view is built over the wizard so its buttons follow the view model and can be found
        // by text.
        using var view = new CaSetupView(wizard);
        await wizard.InitializeAsync(parameter);
        // At most 30 steps, so a wizard that never reaches the add-new prompt fails the test
        // instead of looping.
        for (var step = 0; !wizard.IsAddNewPromptStep && step < 30; step++)
        {
            if (wizard.TemplateSubmitRequired && wizard.CurrentPhase == CaSetupPhase.WorkflowStep)
            {
                // Submit follows the template text, emptied and typed again.
                var message = wizard.TemplateContent;
                // Whitespace-only text counts as empty: the submit button turns off, and on again
                // once the text is restored.
                wizard.TemplateContent = " ";
                Assert.False(DesktopHost.Button(view, "Submit to WhatsApp").Enabled);
                wizard.TemplateContent = message;
                Assert.True(DesktopHost.Button(view, "Submit to WhatsApp").Enabled);
            }

            if (wizard.TemplateSubmitRequired)
                await wizard.SubmitTemplateCommand.ExecuteAsync(null);
            Assert.Null(wizard.ErrorMessage);
            // Each step's error is checked both after submitting and after moving on, so a failure
            // names the step it came from.
            await wizard.GoNextCommand.ExecuteAsync(null);
            Assert.Null(wizard.ErrorMessage);
        }

        // After skipping the custom filing type, the root folder is set and the remaining steps
        // are passed before Finish.
        wizard.SkipAddNewCommand.Execute(null);
        wizard.DocumentsRootFolder = host.Root;
        await wizard.GoNextCommand.ExecuteAsync(null);
        await wizard.GoNextCommand.ExecuteAsync(null);
        await wizard.FinishCommand.ExecuteAsync(null);
        Assert.Null(wizard.ErrorMessage);
    }

    private static async Task<string> UploadMediaAsync(HttpClient stub, string fileName)
    {
        // The uploaded bytes are "%PDF-1.4 " followed by the file name, which the filing test
        // reads back.
        using var reply = await stub.PostAsync($"stub/graph/media?mimeType=application/pdf&fileName={Uri.EscapeDataString(fileName)}", new StringContent("%PDF-1.4 " + fileName));
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// With three dollar signs, single braces stay literal JSON and only triple-brace holes are
    /// filled in.
    /// </summary>
    private static string DocumentMessage(string mediaId) =>
        $$$"""{"from":"{{{Mobile}}}","id":"wamid.DOC1","type":"document","document":{"id":"{{{mediaId}}}","filename":"GST March.pdf","mime_type":"application/pdf"}}""";

    /// <summary>Meta's webhook shape around one message, as the platform keeps it for the desktop.</summary>
    private static string Webhook(string message) =>
        $$$"""{"object":"whatsapp_business_account","entry":[{"id":"{{{SeededWaba}}}","changes":[{"field":"messages","value":{"messaging_product":"whatsapp","messages":[{{{message}}}]}}]}]}""";

    /// <summary>
    /// Wraps the webhook in the envelope the platform hands the desktop, with a fresh id on each
    /// call.
    /// </summary>
    private static WhatsAppInboundEnvelopeDto Envelope(string message) =>
        new() { Id = Guid.NewGuid(), WabaId = SeededWaba, Payload = JsonDocument.Parse(Webhook(message)).RootElement };

    /// <summary>
    /// A non-success reply from the stub fails the test here rather than as a timeout later.
    /// </summary>
    private static async Task FeedAsync(HttpClient stub, string message) =>
        (await stub.PostAsync("stub/whatsapp/inbound", new StringContent(Webhook(message), System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    /// <summary>
    /// Single fails the test when no account, or more than one, has this WABA id.
    /// </summary>
    private static async Task<JsonElement> Account(DesktopHost host, string wabaId) =>
        (await host.Stub().GetFromJsonAsync<JsonElement>("stub/graph/accounts")).EnumerateArray().Single(item => item.GetProperty("wabaId").GetString() == wabaId);
}
