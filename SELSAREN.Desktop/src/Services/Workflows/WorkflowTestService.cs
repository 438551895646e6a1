/*
 * Loads sample values from a stored work item, renders a step's template with them, and sends the
 * rendered text through the provider named by the step's action type. SendStepAsync validates the
 * mobile number and action type. For WhatsApp Desktop it first checks the session gate and waits
 * for a pacing slot, then renders through RenderStepAsync. For "WhatsAppApi" it also attaches
 * Cloud API template metadata built from the Templates table. Send exceptions other than
 * cancellation are logged and returned as Provider failures. A WhatsApp Desktop session failure
 * also pauses the gate, and a successful WhatsApp Desktop send is recorded with the pacing
 * service.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Shared.Abstractions.Communication;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.Workflows;

public sealed class WorkflowTestService : IWorkflowTestService
{
    /// <summary>
    /// Compared case-insensitively against the trimmed action type to decide whether the gate and
    /// pacing steps apply.
    /// </summary>
    private static readonly string WhatsAppDesktopProviderName = CommunicationProvider.WhatsAppDesktop.ToString();
    /// <summary>
    /// Pacing waits longer than this fail at once instead of delaying the send.
    /// </summary>
    private static readonly TimeSpan MaxPacingWait = TimeSpan.FromMinutes(2);
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly ITemplateRenderer _templateRenderer;
    private readonly IProviderManager _providerManager;
    private readonly IWhatsAppDesktopSessionGate _whatsAppSessionGate;
    private readonly IWhatsAppSendPacingService _whatsAppPacing;
    private readonly IAsyncDelay _delay;
    private readonly ILogger<WorkflowTestService> _logger;

    public WorkflowTestService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        ITemplateRenderer templateRenderer,
        IProviderManager providerManager,
        IWhatsAppDesktopSessionGate whatsAppSessionGate,
        IWhatsAppSendPacingService whatsAppPacing,
        IAsyncDelay delay,
        ILogger<WorkflowTestService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _templateRenderer = templateRenderer;
        _providerManager = providerManager;
        _whatsAppSessionGate = whatsAppSessionGate;
        _whatsAppPacing = whatsAppPacing;
        _delay = delay;
        _logger = logger;
    }

    public async Task<Result<WorkflowTestSampleData>> LoadSampleFromWorkItemAsync(
        Guid workItemId,
        string? expectedModuleType = null,
        CancellationToken cancellationToken = default)
    {
        // Each call creates and disposes its own context, and AsNoTracking is used because nothing
        // is written back.
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var item = await dbContext.WorkItems
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.RecurrenceRule)
            .FirstOrDefaultAsync(item => item.Id == workItemId, cancellationToken);
        // The noun comes from the expected type when one is given, otherwise from the loaded item,
        // and its first letter is upper-cased for the message; for example, "visit" becomes "Visit
        // was not found.".
        var noun = ModuleWorkItemCopy.Singular(expectedModuleType ?? item?.ModuleType);
        // Because && binds tighter than ||, this fails when the item is missing, or when an
        // expected type is given and differs, ignoring case; both cases return the same not-found
        // error.
        if (item is null || expectedModuleType is not null
            && !string.Equals(item.ModuleType, expectedModuleType, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<WorkflowTestSampleData>(new Error(
                "work_item_not_found",
                $"{char.ToUpperInvariant(noun[0])}{noun[1..]} was not found.",
                ErrorType.NotFound));
        }

        var metadata = WorkItemMetadata.FromJson(item.Metadata);
        // "0.##" drops trailing zeros: 12500.00 gives "12500" and 12.5 gives "12.5". The current
        // culture's decimal separator is used, and a null amount gives an empty string.
        var amountText = item.Amount is { } amount ? amount.ToString("0.##") : string.Empty;
        // The work item's StartDate is the value offered as the due date.
        var dueDateText = item.StartDate.ToString("yyyy-MM-dd");

        // Missing optional values become empty strings, and the end date comes from the recurrence
        // rule when one exists.
        return Result.Success(new WorkflowTestSampleData
        {
            CustomerName = item.Customer.DisplayName,
            MobileNumber = item.Customer.MobileNumber,
            Email = item.Customer.Email ?? string.Empty,
            ReferenceNumber = item.ReferenceNumber,
            Title = item.Title,
            Amount = amountText,
            DueDate = dueDateText,
            PaymentFrequency = metadata.PaymentFrequency ?? string.Empty,
            PolicyStatus = metadata.PolicyStatus ?? string.Empty,
            PolicyStartDate = metadata.PolicyStartDate?.ToString("yyyy-MM-dd") ?? string.Empty,
            EndDate = item.RecurrenceRule?.EndDate?.ToString("yyyy-MM-dd") ?? string.Empty,
            AgentReference = metadata.AgentReference ?? string.Empty
        });
    }

    public async Task<Result<string>> RenderStepAsync(
        WorkflowTestStepInput step,
        WorkflowTestSampleData sample,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(sample);

        // Blank content is rejected before any variables are built or the renderer is called.
        if (string.IsNullOrWhiteSpace(step.TemplateContent))
        {
            return Result.Failure<string>(new Error(
                "workflow_test_send_failed",
                "This step has no message template to render.",
                ErrorType.Validation));
        }

        // Every sample field is turned into a template variable; SendStepAsync builds the same set
        // again for the Cloud API metadata.
        IReadOnlyDictionary<string, object?> variables = TemplateVariableBuilder.BuildFromSample(sample);
        var rendered = await _templateRenderer.RenderAsync(step.TemplateContent, variables, cancellationToken);
        return Result.Success(rendered);
    }

    public async Task<Result<string>> SendStepAsync(
        WorkflowTestStepInput step,
        WorkflowTestSampleData sample,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(sample);

        // The number is trimmed, so a number made only of spaces is treated as missing.
        var mobile = sample.MobileNumber?.Trim() ?? string.Empty;
        if (mobile.Length == 0)
        {
            return Result.Failure<string>(new Error(
                "workflow_test_send_failed",
                "Mobile number is required to send.",
                ErrorType.Validation));
        }

        if (string.IsNullOrWhiteSpace(step.ActionType))
        {
            return Result.Failure<string>(new Error(
                "workflow_test_send_failed",
                "Step action type is missing.",
                ErrorType.Validation));
        }

        // The trimmed action type is the provider name, used for provider resolution, the metadata
        // choice and the log.
        var providerName = step.ActionType.Trim();
        var isWhatsAppDesktop = string.Equals(providerName, WhatsAppDesktopProviderName, StringComparison.OrdinalIgnoreCase);
        // The gate is checked before pacing, so a session that is not ready fails with Conflict
        // without waiting.
        if (isWhatsAppDesktop && !_whatsAppSessionGate.EnsureReadyToSend())
        {
            return Result.Failure<string>(new Error(
                "workflow_test_send_failed",
                _whatsAppSessionGate.PauseMessage ?? "WhatsApp logged out or is not ready. Log in to WhatsApp Desktop, then click Ready to resume the batch.",
                ErrorType.Conflict));
        }

        if (isWhatsAppDesktop)
        {
            // This can delay the send by up to MaxPacingWait before rendering starts.
            var pacingWait = await WaitForWhatsAppPacingAsync(cancellationToken);
            if (pacingWait.IsFailure)
                return Result.Failure<string>(pacingWait.Error);
        }

        var rendered = await RenderStepAsync(step, sample, cancellationToken);
        if (rendered.IsFailure)
        {
            return Result.Failure<string>(rendered.Error);
        }

        var body = rendered.Value;
        var variables = TemplateVariableBuilder.BuildFromSample(sample);

        try
        {
            // Returns null for providers other than WhatsAppApi. When the linked template is
            // missing it throws InvalidOperationException, which the catch below turns into a
            // Provider failure carrying that message.
            var metadata = await BuildOutboundMetadataAsync(providerName, step.TemplateId, step.TemplateContent, variables, cancellationToken);
            // The CorrelationId joins the step id and a fresh Guid in "N" format (32 hex digits
            // with no dashes), so repeated test sends of one step stay distinct.
            var outbound = new OutboundMessage
            {
                Recipient = mobile,
                Body = body,
                ProviderName = providerName,
                CorrelationId = $"workflow-test:{step.StepId:N}:{Guid.NewGuid():N}",
                Metadata = metadata
            };

            var provider = _providerManager.ResolveProvider(providerName);
            await provider.SendAsync(outbound, cancellationToken);

            if (isWhatsAppDesktop)
            {
                // Reached only when SendAsync returned without throwing, so failed sends are never
                // counted toward pacing.
                _whatsAppPacing.RecordSuccessfulSend(DateTimeOffset.UtcNow);
            }

            return Result.Success(body);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Workflow test send failed for step {StepId} via {Provider}.", step.StepId, providerName);
            // This is checked before the session case, so a recipient who is not on WhatsApp never
            // pauses the gate.
            if (isWhatsAppDesktop && WhatsAppSendFailureClassifier.IsRecipientNotOnWhatsApp(ex))
            {
                return Result.Failure<string>(new Error("workflow_test_send_failed", Truncate(ex.Message, 500), ErrorType.Provider));
            }

            if (isWhatsAppDesktop && WhatsAppSendFailureClassifier.IsSessionFailure(ex))
            {
                // Uses the same message as the gate fallback above; the failure is still returned
                // below.
                _whatsAppSessionGate.PauseForLogin("WhatsApp logged out or is not ready. Log in to WhatsApp Desktop, then click Ready to resume the batch.");
            }

            // Exception messages are capped at 500 characters.
            return Result.Failure<string>(new Error("workflow_test_send_failed", Truncate(ex.Message, 500), ErrorType.Provider));
        }
    }

    private async Task<IReadOnlyDictionary<string, string>?> BuildOutboundMetadataAsync(
        string providerName,
        Guid? templateId,
        string? templateContent,
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken cancellationToken)
    {
        // Only the exact name "WhatsAppApi", ignoring case, gets template metadata.
        if (!string.Equals(providerName, "WhatsAppApi", StringComparison.OrdinalIgnoreCase))
            return null;
        if (templateId is not { } id)
            throw new InvalidOperationException("This WhatsApp API step has no linked template.");

        SELSAREN.Desktop.Infrastructure.Persistence.Entities.Template? template;
        // The context is disposed before mapping, so it is held only for the single lookup.
        using (var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            template = await dbContext.Templates
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        }

        if (template is null)
            throw new InvalidOperationException("This WhatsApp API step has no linked template.");

        // Both the stored template content and the step's own content are passed, together with
        // the sample variables.
        var metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
            template.MetaTemplateName,
            template.WhatsAppApprovalStatus,
            template.MetaLanguage,
            template.Language,
            template.MetaParameterNames,
            variables,
            template.Content,
            templateContent);
        // Any exception raised here, like the ones above, reaches SendStepAsync's catch and
        // becomes a Provider failure.
        MetaTemplatePlaceholderMapper.EnsureCloudApiSendReady(metadata, variables);
        return metadata;
    }

    private async Task<Result> WaitForWhatsAppPacingAsync(CancellationToken cancellationToken)
    {
        // For example, if the next slot is 90 seconds away, the method waits 90 seconds and asks
        // once more with a fresh time; if the slot is three minutes away, it fails at once with
        // that time in the message.
        var now = DateTimeOffset.UtcNow;
        var slot = _whatsAppPacing.TryAcquireSendSlot(now);
        if (slot.Allowed) return Result.Success();
        var wait = slot.NextAllowedTime - now;
        if (wait > MaxPacingWait)
            return Result.Failure(new Error("workflow_test_send_failed", $"WhatsApp pacing / quiet hours block sends until {slot.NextAllowedTime:g}. Try again later.", ErrorType.Conflict));
        // A next-allowed time that is not in the future skips the delay and goes straight to the
        // retry.
        if (wait > TimeSpan.Zero)
            await _delay.DelayAsync(wait, cancellationToken);
        slot = _whatsAppPacing.TryAcquireSendSlot(DateTimeOffset.UtcNow);
        return slot.Allowed ? Result.Success() : Result.Failure(new Error("workflow_test_send_failed", $"WhatsApp pacing / quiet hours block sends until {slot.NextAllowedTime:g}. Try again later.", ErrorType.Conflict));
    }

    /// <summary>
    /// For example, a 600-character message keeps its first 500 characters, and shorter messages
    /// are returned unchanged.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
