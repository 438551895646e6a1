/*
 * Sends queued outbound messages for two kinds of job: reminder jobs tied to workflow step
 * instances, and ad hoc jobs tied to batch rows that can hold an intro message and a main message.
 * Each polling pass runs three housekeeping steps in order. It resets jobs left in Processing,
 * skips pending steps from earlier local days, and closes occurrences whose steps have all run. It
 * then loads Pending jobs and sends the due ones in scheduled order, up to the batch size.
 * WhatsApp Desktop sends must first pass a session gate and get a pacing slot. Jobs are saved as
 * Processing before the provider is called, and failures are sorted into terminal, session-pause
 * or retry outcomes, with each state change saved as it happens.
 */
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Desktop.Services.AdHoc;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Shared.Abstractions.Communication;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SELSAREN.Desktop.Services.Communication;

/// <summary>
/// Holds no mutable state of its own; job, row, step and batch state lives in the database, and
/// pacing, session and keep-awake state lives in the injected services.
/// </summary>
public sealed class CommunicationQueueProcessor : ICommunicationQueueProcessor
{
    /// <summary>
    /// Reason recorded when the same-day pass skips a step from an earlier date; the pacing path
    /// uses a different reason text, so the two cases stay apart in the step's record.
    /// </summary>
    private const string MissedSendDayReason = "Missed send day (app not running)";
    /// <summary>
    /// Each public method creates and disposes its own context, so no tracked entities carry over
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly IProviderManager _providerManager;
    private readonly ITemplateRenderer _templateRenderer;
    /// <summary>
    /// Asked for a send slot before each desktop send and told about each successful send, so
    /// spacing is based on sends that actually went out.
    /// </summary>
    private readonly IWhatsAppSendPacingService _whatsAppPacing;
    /// <summary>
    /// Checked before desktop sends, paused when a send shows the session is logged out, and
    /// consulted through IsPaused to keep the machine awake while paused.
    /// </summary>
    private readonly IWhatsAppDesktopSessionGate _whatsAppSessionGate;
    private readonly ISystemPowerService _systemPower;
    /// <summary>
    /// Used only for short in-line waits, no longer than the poll interval, before a second request
    /// for a pacing slot.
    /// </summary>
    private readonly WhatsApp.IAsyncDelay _delay;
    private readonly IWhatsAppContactCoordinator _whatsAppContacts;
    private readonly IOneTimeSendSettingsService _oneTimeSendSettings;
    private readonly IWhatsAppApiOnboardingService _whatsAppApiOnboardingService;
    /// <summary>
    /// Read through Value at each use; BatchSize, PollIntervalSeconds and MaxRetryCount are each
    /// raised to at least 1 where used.
    /// </summary>
    private readonly IOptions<CommunicationQueueOptions> _options;
    private readonly ILogger<CommunicationQueueProcessor> _logger;

    public CommunicationQueueProcessor(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        IProviderManager providerManager,
        ITemplateRenderer templateRenderer,
        IWhatsAppSendPacingService whatsAppPacing,
        IWhatsAppDesktopSessionGate whatsAppSessionGate,
        ISystemPowerService systemPower,
        WhatsApp.IAsyncDelay delay,
        IWhatsAppContactCoordinator whatsAppContacts,
        IOneTimeSendSettingsService oneTimeSendSettings,
        IWhatsAppApiOnboardingService whatsAppApiOnboardingService,
        IOptions<CommunicationQueueOptions> options,
        ILogger<CommunicationQueueProcessor> logger)
    {
        _dbContextFactory = dbContextFactory;
        _providerManager = providerManager;
        _templateRenderer = templateRenderer;
        _whatsAppPacing = whatsAppPacing;
        _whatsAppSessionGate = whatsAppSessionGate;
        _systemPower = systemPower;
        _delay = delay;
        _whatsAppContacts = whatsAppContacts;
        _oneTimeSendSettings = oneTimeSendSettings;
        _whatsAppApiOnboardingService = whatsAppApiOnboardingService;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Loads every Pending step with its existing queue items and definition, passes each to the
    /// sync helper, and persists whatever it changed with one save. It succeeds even when no steps
    /// are pending.
    /// </summary>
    public async Task<Result> EnqueuePendingStepsAsync(CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var pendingSteps = await dbContext.WorkflowStepInstances
            .Include(step => step.QueueItems)
            .Include(step => step.StepDefinition)
            .Where(step => step.Status == WorkflowStepInstanceStatus.Pending)
            .ToListAsync(cancellationToken);

        foreach (var step in pendingSteps)
        {
            CommunicationQueueSync.EnsurePendingJob(step, step.StepDefinition);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// The returned count is the number of due jobs handed to ProcessJobAsync, whether or not they
    /// were sent. API jobs held back by onboarding and desktop jobs rescheduled or redated by
    /// pacing are not counted.
    /// </summary>
    public async Task<Result<int>> ProcessDueJobsAsync(CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Recovery runs first so that jobs interrupted mid-send are back in Pending before the
        // query below. The skip and completion passes then close stale steps and occurrences
        // before any new send.
        await RecoverStuckProcessingAsync(dbContext, cancellationToken);
        await SkipMissedSameDayAsync(dbContext, cancellationToken);
        await CompleteFinishedOccurrencesAsync(dbContext, cancellationToken);

        // now is captured once and used both for the due filter and for the in-loop time check;
        // pacing and logs later take fresh UTC times. today is the machine's local date.
        var now = DateTimeOffset.UtcNow;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A configured BatchSize of 0 or less becomes 1, and a PollIntervalSeconds of 0 or less
        // becomes 1 second.
        var batchSize = Math.Max(1, _options.Value.BatchSize);
        var pollInterval = TimeSpan.FromSeconds(Math.Max(1, _options.Value.PollIntervalSeconds));

        // The includes bring in what the handlers read: template, customer and recurrence rule for
        // reminders, and for ad hoc jobs the batch plus sibling jobs with their logs. The sibling
        // logs let intro-skip detection work from loaded data.
        var pendingJobs = await dbContext.CommunicationQueue
            .Include(job => job.StepInstance)
                .ThenInclude(step => step!.StepDefinition)
                    .ThenInclude(definition => definition!.Template)
            .Include(job => job.StepInstance)
                .ThenInclude(step => step!.WorkflowInstance)
                    .ThenInclude(instance => instance!.WorkItem)
                        .ThenInclude(workItem => workItem!.Customer)
            .Include(job => job.StepInstance)
                .ThenInclude(step => step!.WorkflowInstance)
                    .ThenInclude(instance => instance!.WorkItem)
                        .ThenInclude(workItem => workItem!.RecurrenceRule)
            .Include(job => job.AdHocBatchRow!)
                .ThenInclude(row => row.Batch)
            .Include(job => job.AdHocBatchRow!)
                .ThenInclude(row => row.QueueItems)
                    .ThenInclude(item => item.Logs)
            .Where(job => job.Status == CommunicationQueueStatus.Pending)
            .ToListAsync(cancellationToken);

        // A job is due only when its time has passed and, unless it is an ad hoc job, it falls on
        // today's local date. A reminder job from an earlier day is never sent late here; the
        // same-day skip pass handles it instead.
        // For example, with a batch size of 5 and 12 eligible jobs, the 5 earliest are taken and
        // the rest wait for a later poll.
        var dueJobs = pendingJobs
            .Where(job => job.ScheduledTime <= now &&
                          (job.AdHocBatchRowId is not null ||
                           CommunicationQueueSync.ToLocalDate(job.ScheduledTime) == today))
            .OrderBy(job => job.ScheduledTime)
            .Take(batchSize)
            .ToList();

        // Read once per pass. While onboarding is incomplete, WhatsApp API jobs are passed over
        // without a status change and stay Pending.
        var whatsAppApiOnboardingComplete = await _whatsAppApiOnboardingService.IsCompleteAsync(cancellationToken);

        // Keep-awake is decided from every pending desktop job up to today, not just the due ones,
        // so the machine stays awake while later sends are still queued for today.
        bool IsDesktopWorkUpToToday(CommunicationQueueItem job) =>
            IsWhatsAppDesktop(job.Provider) && CommunicationQueueSync.ToLocalDate(job.ScheduledTime) <= today;
        // Applied before the loop so the machine is already held awake while desktop sends run.
        var hasPendingWhatsAppWork = pendingJobs.Any(IsDesktopWorkUpToToday);
        UpdateKeepAwake(hasPendingWhatsAppWork);

        var processed = 0;
        foreach (var job in dueJobs)
        {
            // Cancellation is checked between jobs; any jobs not yet reached stay Pending for a
            // later pass.
            cancellationToken.ThrowIfCancellationRequested();

            // A main released by its intro earlier in this pass was moved to after the intro
            // delay, so it waits for that time instead of going out now.
            if (job.ScheduledTime > now)
            {
                continue;
            }

            // Skipped jobs keep their ScheduledTime, so on the same day they are due again as soon
            // as onboarding completes.
            if (IsWhatsAppApi(job.Provider) && !whatsAppApiOnboardingComplete)
            {
                continue;
            }

            if (IsWhatsAppDesktop(job.Provider))
            {
                // A gate that is not ready ends the whole pass with break, not just this job, so
                // later jobs of any provider wait for the next poll. The machine stays awake
                // meanwhile.
                if (!_whatsAppSessionGate.EnsureReadyToSend())
                {
                    UpdateKeepAwake(true);
                    break;
                }

                UpdateKeepAwake(true);

                // The slot check uses the current time, not now, because earlier sends and waits
                // in this pass may have taken a while.
                var slot = _whatsAppPacing.TryAcquireSendSlot(DateTimeOffset.UtcNow);
                if (!slot.Allowed)
                {
                    // If the next allowed slot falls at or after the end of the job's local
                    // scheduled day, the job cannot go out on its day and is handed to the
                    // missed-day handling.
                    var endOfDay = CommunicationQueueSync.EndOfLocalScheduledDayUtc(job.ScheduledTime);
                    if (slot.NextAllowedTime >= endOfDay)
                    {
                        await HandleMissedSendDayAsync(dbContext, job, cancellationToken);
                        continue;
                    }

                    // For example, with a 30-second poll interval and a slot 20 seconds away, the
                    // loop waits 20 seconds and asks again. With a slot 90 seconds away it does
                    // not wait, and the job's time is moved forward instead.
                    var wait = slot.NextAllowedTime - DateTimeOffset.UtcNow;
                    if (wait > TimeSpan.Zero && wait <= pollInterval)
                    {
                        await _delay.DelayAsync(wait, cancellationToken);
                        slot = _whatsAppPacing.TryAcquireSendSlot(DateTimeOffset.UtcNow);
                    }

                    if (!slot.Allowed)
                    {
                        if (slot.NextAllowedTime >= endOfDay)
                        {
                            await HandleMissedSendDayAsync(dbContext, job, cancellationToken);
                            continue;
                        }

                        // The new time is still before the end of the scheduled day, so the due
                        // filter of a later poll picks the job up again once that time passes.
                        job.ScheduledTime = slot.NextAllowedTime;
                        await dbContext.SaveChangesAsync(cancellationToken);
                        continue;
                    }
                }
            }

            // ProcessJobAsync returns true only when a message actually went to the provider.
            // Skipped intros, guard failures and send failures all return false and so do not use
            // up pacing.
            var sent = await ProcessJobAsync(dbContext, job, cancellationToken);
            if (sent && IsWhatsAppDesktop(job.Provider))
            {
                _whatsAppPacing.RecordSuccessfulSend(DateTimeOffset.UtcNow);
            }

            processed++;
        }

        // Recomputed from the in-memory statuses after the loop, because sent or failed jobs no
        // longer count as pending desktop work.
        UpdateKeepAwake(
            pendingJobs.Any(job => job.Status == CommunicationQueueStatus.Pending && IsDesktopWorkUpToToday(job)) ||
            _whatsAppSessionGate.IsPaused);

        return Result.Success(processed);
    }

    /// <summary>
    /// Requests or releases keep-awake only when the current state differs, so repeated calls with
    /// the same input do nothing. A paused session gate alone is enough to keep the machine awake.
    /// </summary>
    private void UpdateKeepAwake(bool hasPendingWhatsAppWork)
    {
        if (hasPendingWhatsAppWork || _whatsAppSessionGate.IsPaused)
        {
            if (!_systemPower.IsKeepAwakeActive)
            {
                _systemPower.RequestKeepAwake();
            }

            return;
        }

        if (_systemPower.IsKeepAwakeActive)
        {
            _systemPower.ReleaseKeepAwake();
        }
    }

    /// <summary>
    /// Ad hoc jobs are never dropped for a missed day. Each moves to the batch's next preferred
    /// send time after now, or to now when the batch has no preferred time. A reminder job instead
    /// has its step skipped, and its occurrence may then close.
    /// </summary>
    private static async Task HandleMissedSendDayAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        CancellationToken cancellationToken)
    {
        if (job.AdHocBatchRowId is not null)
        {
            job.ScheduledTime = job.AdHocBatchRow?.Batch?.PreferredSendTime is { } sendTime
                ? PreferredSendScheduler.NextOccurrence(sendTime, DateTimeOffset.UtcNow)
                : DateTimeOffset.UtcNow;
            await dbContext.SaveChangesAsync(cancellationToken);
            return;
        }

        var step = job.StepInstance;
        if (step is null)
        {
            // A reminder job with no loaded step is left exactly as it was.
            return;
        }

        CommunicationQueueSync.SkipMissedStep(step, "Missed send day (pacing / quiet hours past midnight)");
        await EnsureOccurrenceCompletedIfAllStepsDoneAsync(dbContext, step, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Skips every Pending step whose local scheduled date is before today. For example, a step due
    /// yesterday evening, found on a run this morning, is skipped with MissedSendDayReason and is
    /// not sent late. Steps dated today or later are left alone.
    /// </summary>
    private static async Task SkipMissedSameDayAsync(DesktopDbContext dbContext, CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var pendingSteps = await dbContext.WorkflowStepInstances
            .Include(step => step.QueueItems)
                .ThenInclude(job => job.Logs)
            .Where(step => step.Status == WorkflowStepInstanceStatus.Pending)
            .ToListAsync(cancellationToken);

        var skippedAny = false;
        foreach (var step in pendingSteps)
        {
            if (CommunicationQueueSync.ToLocalDate(step.ScheduledTime) >= today)
            {
                continue;
            }

            CommunicationQueueSync.SkipMissedStep(step, MissedSendDayReason);
            skippedAny = true;
            // The occurrence and all its steps are loaded so the completion rule judges the whole
            // occurrence, not only the skipped step.
            await dbContext.Entry(step).Reference(entity => entity.WorkflowInstance).LoadAsync(cancellationToken);
            await dbContext.Entry(step.WorkflowInstance).Collection(entity => entity.StepInstances).LoadAsync(cancellationToken);
            WorkflowOccurrenceRules.TryMarkCompletedWhenAllStepsExecuted(step.WorkflowInstance);
        }

        // Nothing is saved when no step was skipped.
        if (skippedAny)
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Runs the completion rule over every Pending occurrence with its steps loaded. A true result
    /// counts as a change, and the pass saves only if at least one occurrence changed.
    /// </summary>
    private static async Task CompleteFinishedOccurrencesAsync(DesktopDbContext dbContext, CancellationToken cancellationToken)
    {
        var instances = await dbContext.WorkflowInstances
            .Include(instance => instance.StepInstances)
            .Where(instance => instance.Status == WorkflowInstanceStatus.Pending)
            .ToListAsync(cancellationToken);

        var changed = false;
        foreach (var instance in instances)
        {
            if (WorkflowOccurrenceRules.TryMarkCompletedWhenAllStepsExecuted(instance))
            {
                changed = true;
            }
        }

        if (changed)
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A job with a batch row id is an ad hoc job; any other job is treated as a reminder job.
    /// </summary>
    private async Task<bool> ProcessJobAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        CancellationToken cancellationToken)
    {
        if (job.AdHocBatchRowId is not null)
            return await ProcessAdHocJobAsync(dbContext, job, cancellationToken);

        return await ProcessReminderJobAsync(dbContext, job, cancellationToken);
    }

    /// <summary>
    /// Three guards run before any send, each saving and returning false. A closed occurrence fails
    /// the job, a step that is no longer pending fails the job, and an inactive work item skips the
    /// step. The job is then saved as Processing before the provider is called, so a crash mid-send
    /// leaves it for the recovery pass.
    /// </summary>
    private async Task<bool> ProcessReminderJobAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        CancellationToken cancellationToken)
    {
        var step = job.StepInstance ?? throw new InvalidOperationException("Reminder queue job is missing its step instance.");
        if (WorkflowOccurrenceRules.StopsProcessing(step.WorkflowInstance.Status))
        {
            job.Status = CommunicationQueueStatus.Failed;
            AddLog(dbContext, job, CommunicationLogStatus.Failed, "Occurrence is closed; send stopped.");
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        if (step.Status != WorkflowStepInstanceStatus.Pending)
        {
            job.Status = CommunicationQueueStatus.Failed;
            AddLog(dbContext, job, CommunicationLogStatus.Failed, "Step is no longer pending.");
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        var workItem = step.WorkflowInstance.WorkItem;
        if (workItem.Status != WorkItemStatus.Active)
        {
            // The step's jobs and their logs are loaded before the skip, the same graph the
            // same-day pass includes for its own skips.
            await dbContext.Entry(step).Collection(entity => entity.QueueItems).LoadAsync(cancellationToken);
            foreach (var queueJob in step.QueueItems)
            {
                await dbContext.Entry(queueJob).Collection(entity => entity.Logs).LoadAsync(cancellationToken);
            }

            // The skip reason depends on the work item's module type.
            var reason = ModuleWorkItemCopy.InactiveSkipReason(workItem.ModuleType);
            CommunicationQueueSync.SkipMissedStep(step, reason);
            await EnsureOccurrenceCompletedIfAllStepsDoneAsync(dbContext, step, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        job.Status = CommunicationQueueStatus.Processing;
        await dbContext.SaveChangesAsync(cancellationToken);

        try
        {
            // The message is built inside the try, so missing customer, template or number data
            // fails like a send error and uses up retries.
            var message = await BuildReminderOutboundMessageAsync(job, cancellationToken);
            var provider = _providerManager.ResolveProvider(job.Provider);
            await provider.SendAsync(message, cancellationToken);

            // On success the log, job, step and occurrence changes are all written by the single
            // save below.
            AddLog(dbContext, job, CommunicationLogStatus.Succeeded, "Sent");
            job.Status = CommunicationQueueStatus.Completed;
            step.Status = WorkflowStepInstanceStatus.Sent;
            step.ExecutedOn = DateTimeOffset.UtcNow;

            await EnsureOccurrenceCompletedIfAllStepsDoneAsync(dbContext, step, cancellationToken);

            await dbContext.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Communication job {JobId} failed via provider {Provider}.", job.Id, job.Provider);

            // Provider error text is cut to its first 2000 characters before it is stored in the
            // log.
            var failureText = Truncate(ex.Message, 2000);
            if (IsWhatsAppDesktop(job.Provider) &&
                WhatsAppSendFailureClassifier.IsRecipientNotOnWhatsApp(ex))
            {
                AddLog(dbContext, job, CommunicationLogStatus.Failed, failureText);
                job.Status = CommunicationQueueStatus.Failed;
                // A recipient who is not on WhatsApp is final: retrying cannot succeed, so the
                // step is closed as Failed with no retry count.
                step.Status = WorkflowStepInstanceStatus.Failed;
                step.ExecutedOn = DateTimeOffset.UtcNow;
                await EnsureOccurrenceCompletedIfAllStepsDoneAsync(dbContext, step, cancellationToken);
                await dbContext.SaveChangesAsync(cancellationToken);
                return false;
            }

            if (IsWhatsAppDesktop(job.Provider) &&
                WhatsAppSendFailureClassifier.IsSessionFailure(ex))
            {
                // A session failure returns the job to Pending without raising RetryCount, so
                // logouts do not use up retries. The step stays Pending.
                _whatsAppSessionGate.PauseForLogin(
                    "WhatsApp logged out or is not ready. Log in to WhatsApp Desktop, then click Ready to resume the batch.");
                AddLog(dbContext, job, CommunicationLogStatus.Failed, failureText);
                job.Status = CommunicationQueueStatus.Pending;
                await dbContext.SaveChangesAsync(cancellationToken);
                return false;
            }

            AddLog(dbContext, job, CommunicationLogStatus.Failed, failureText);

            job.RetryCount++;
            // MaxRetryCount is raised to at least 1. For example, with 3, the third ordinary
            // failure ends the job and closes the step as Failed; the first two leave it
            // Pending for the next poll.
            var maxRetries = Math.Max(1, _options.Value.MaxRetryCount);

            // With RetryCount below the limit the job's ScheduledTime is unchanged, so on the same
            // local day it is due again at the next poll.
            if (job.RetryCount >= maxRetries)
            {
                job.Status = CommunicationQueueStatus.Failed;
                step.Status = WorkflowStepInstanceStatus.Failed;
                step.ExecutedOn = DateTimeOffset.UtcNow;
                await EnsureOccurrenceCompletedIfAllStepsDoneAsync(dbContext, step, cancellationToken);
            }
            else
            {
                job.Status = CommunicationQueueStatus.Pending;
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }
    }

    /// <summary>
    /// Needs the batch row and its batch, loading the batch if it is not already tracked. A row
    /// already Cancelled or Sent fails the job without sending. Intro jobs take the intro path, and
    /// every other message kind takes the main path.
    /// </summary>
    private async Task<bool> ProcessAdHocJobAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        CancellationToken cancellationToken)
    {
        var row = job.AdHocBatchRow ?? throw new InvalidOperationException("Ad hoc queue job is missing its batch row.");

        if (row.Batch is null)
            await dbContext.Entry(row).Reference(entity => entity.Batch).LoadAsync(cancellationToken);

        var batch = row.Batch ?? throw new InvalidOperationException("Ad hoc batch row is missing its batch.");

        if (row.Status is AdHocBatchRowStatus.Cancelled or AdHocBatchRowStatus.Sent)
        {
            job.Status = CommunicationQueueStatus.Failed;
            AddLog(dbContext, job, CommunicationLogStatus.Failed, "Row is no longer pending.");
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        if (job.MessageKind == CommunicationMessageKind.Intro)
        {
            return await ProcessAdHocIntroJobAsync(dbContext, job, row, batch, cancellationToken);
        }

        return await ProcessAdHocMainJobAsync(dbContext, job, row, batch, cancellationToken);
    }

    /// <summary>
    /// Handles the intro of a row. An intro already sent or skipped just completes this job and
    /// frees the main job at once. Otherwise the intro is skipped when its body is blank or the
    /// contact coordinator reports a saved contact, and sent in all other cases. After a send, the
    /// main job is released after the configured delay with jitter.
    /// </summary>
    private async Task<bool> ProcessAdHocIntroJobAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        AdHocBatchRow row,
        AdHocBatch batch,
        CancellationToken cancellationToken)
    {
        // This covers a duplicate or re-run intro job, so the recipient never gets the intro
        // twice.
        if (row.Status is AdHocBatchRowStatus.IntroSent or AdHocBatchRowStatus.IntroSkipped)
        {
            job.Status = CommunicationQueueStatus.Completed;
            AddLog(dbContext, job, CommunicationLogStatus.Succeeded, "Intro already handled.");
            await ReleaseMainJobAsync(dbContext, row, DateTimeOffset.UtcNow, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        MarkAdHocSending(job, row, batch);
        await dbContext.SaveChangesAsync(cancellationToken);

        try
        {
            // Recipient validation throws inside the try, so a missing number takes the ordinary
            // failure path with retries.
            EnsureAdHocRecipient(row);

            if (string.IsNullOrWhiteSpace(row.RenderedIntroBody))
            {
                return await SkipIntroAsync(
                    dbContext,
                    job,
                    row,
                    batch,
                    "Intro skipped — empty intro body.",
                    cancellationToken);
            }

            var contactState = await _whatsAppContacts.PrepareIntroAsync(
                row.MobileNumber!,
                row.DisplayName,
                cancellationToken);

            // Only the Saved state skips the intro; any other contact state goes on to send it.
            if (contactState == WhatsAppContactSaveState.Saved)
            {
                return await SkipIntroAsync(
                    dbContext,
                    job,
                    row,
                    batch,
                    "Intro skipped — saved contact",
                    cancellationToken);
            }

            await SendAdHocBodyAsync(job, row, row.RenderedIntroBody, cancellationToken);
            AddLog(dbContext, job, CommunicationLogStatus.Succeeded, "Sent");
            job.Status = CommunicationQueueStatus.Completed;
            row.Status = AdHocBatchRowStatus.IntroSent;
            row.LastError = null;

            var mainDelay = await _oneTimeSendSettings.GetIntroToMainDelayWithJitterAsync(cancellationToken);
            // The main job is moved to now plus the delay. If it is also in this pass's due list,
            // the loop's time check holds it back.
            await ReleaseMainJobAsync(dbContext, row, DateTimeOffset.UtcNow + mainDelay, cancellationToken);

            // Batch aggregates are recomputed after every row status change so batch counts match
            // the rows.
            await RefreshAdHocBatchAsync(dbContext, batch, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A terminal intro failure also cancels the row's main job, since the main would go
            // out without its intro.
            return await HandleAdHocSendFailureAsync(
                dbContext,
                job,
                row,
                batch,
                ex,
                cancelMainOnTerminalFailure: true,
                cancellationToken);
        }
    }

    /// <summary>
    /// Sends the main message once any intro is finished. An intro still Pending or Processing
    /// pushes the main back by the poll interval, for example 30 seconds from now. A failed intro
    /// fails the main and the row. A row without an intro job sends the main directly.
    /// </summary>
    private async Task<bool> ProcessAdHocMainJobAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        AdHocBatchRow row,
        AdHocBatch batch,
        CancellationToken cancellationToken)
    {
        var introJob = FindSibling(row, CommunicationMessageKind.Intro, job.Id);
        if (introJob is not null &&
            introJob.Status is CommunicationQueueStatus.Pending or CommunicationQueueStatus.Processing)
        {
            job.ScheduledTime = DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, _options.Value.PollIntervalSeconds));
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        if (introJob is not null && introJob.Status == CommunicationQueueStatus.Failed)
        {
            job.Status = CommunicationQueueStatus.Failed;
            row.Status = AdHocBatchRowStatus.Failed;
            AddLog(dbContext, job, CommunicationLogStatus.Failed, "Intro job failed; main was not sent.");
            await RefreshAdHocBatchAsync(dbContext, batch, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        MarkAdHocSending(job, row, batch);
        await dbContext.SaveChangesAsync(cancellationToken);

        try
        {
            EnsureAdHocRecipient(row);

            // A blank rendered body is accepted only when the batch names a Meta template.
            if (string.IsNullOrWhiteSpace(row.RenderedBody) &&
                string.IsNullOrWhiteSpace(batch.MetaTemplateName))
            {
                throw new InvalidOperationException("Rendered message body is empty.");
            }

            await SendAdHocBodyAsync(job, row, row.RenderedBody, cancellationToken);
            AddLog(dbContext, job, CommunicationLogStatus.Succeeded, "Sent");
            job.Status = CommunicationQueueStatus.Completed;
            row.Status = AdHocBatchRowStatus.Sent;
            row.LastError = null;
            // The row records the main job as its queue item once it has been sent.
            row.QueueItemId = job.Id;

            await RefreshAdHocBatchAsync(dbContext, batch, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The main job has no sibling to cancel, so a terminal failure affects only this job
            // and its row.
            return await HandleAdHocSendFailureAsync(
                dbContext,
                job,
                row,
                batch,
                ex,
                cancelMainOnTerminalFailure: false,
                cancellationToken);
        }
    }

    /// <summary>
    /// Changes entities only and does not save. The batch moves to Sending only from Queued or
    /// Paused; any other batch status is kept.
    /// </summary>
    private static void MarkAdHocSending(
        CommunicationQueueItem job,
        AdHocBatchRow row,
        AdHocBatch batch)
    {
        job.Status = CommunicationQueueStatus.Processing;
        row.Status = AdHocBatchRowStatus.Sending;
        if (batch.Status is AdHocBatchStatus.Queued or AdHocBatchStatus.Paused)
            batch.Status = AdHocBatchStatus.Sending;
    }

    /// <summary>
    /// Throws so that the caller's catch records a missing number as a send failure.
    /// </summary>
    private static void EnsureAdHocRecipient(AdHocBatchRow row)
    {
        if (string.IsNullOrWhiteSpace(row.MobileNumber))
            throw new InvalidOperationException("Mobile number is required.");
    }

    /// <summary>
    /// Builds and sends one ad hoc message. For the WhatsApp API provider it first builds Cloud API
    /// template metadata from the batch's Meta fields and the row's variables. The language
    /// defaults to "en" when blank, and the metadata is checked as send-ready before the provider
    /// is called.
    /// </summary>
    private async Task SendAdHocBodyAsync(
        CommunicationQueueItem job,
        AdHocBatchRow row,
        string body,
        CancellationToken cancellationToken)
    {
        Dictionary<string, string>? metadata = null;
        if (string.Equals(job.Provider, "WhatsAppApi", StringComparison.OrdinalIgnoreCase))
        {
            var batch = row.Batch;
            var variables = AdHocSendService.DeserializeVariables(row.VariablesJson);
            var parameterNames = MetaTemplatePlaceholderMapper.DeserializeParameterNames(batch?.MetaParameterNames);
            var language = string.IsNullOrWhiteSpace(batch?.MetaLanguage) ? "en" : batch!.MetaLanguage;
            // The status passed in is always Approved, so the choice between Approved and Pending
            // rests on the template name check.
            var approval = MetaTemplatePlaceholderMapper.IsApprovedForCloudApi(
                WhatsAppApprovalStatus.Approved,
                batch?.MetaTemplateName)
                    ? WhatsAppApprovalStatus.Approved
                    : WhatsAppApprovalStatus.Pending;
            metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
                batch?.MetaTemplateName,
                approval,
                language,
                parameterNames,
                variables);
            MetaTemplatePlaceholderMapper.EnsureCloudApiSendReady(metadata, variables, parameterNames);
        }

        // The number is trimmed; the null-forgiving access relies on the recipient check that runs
        // before this method. The correlation id is the job id in 32-digit hex form without
        // hyphens.
        var message = new OutboundMessage
        {
            Recipient = row.MobileNumber!.Trim(),
            Body = body,
            ProviderName = job.Provider,
            CorrelationId = job.Id.ToString("N"),
            Metadata = metadata
        };

        var provider = _providerManager.ResolveProvider(job.Provider);
        await provider.SendAsync(message, cancellationToken);
    }

    /// <summary>
    /// Completes the intro job with a Succeeded log holding the reason, marks the row IntroSkipped
    /// and frees the main job at once. Every reason passed here contains "skipped", which later
    /// lets an intro's logs show that it was skipped rather than sent. Returns false so pacing does
    /// not count it.
    /// </summary>
    private async Task<bool> SkipIntroAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        AdHocBatchRow row,
        AdHocBatch batch,
        string reason,
        CancellationToken cancellationToken)
    {
        AddLog(dbContext, job, CommunicationLogStatus.Succeeded, reason);
        job.Status = CommunicationQueueStatus.Completed;
        row.Status = AdHocBatchRowStatus.IntroSkipped;
        row.LastError = null;
        await ReleaseMainJobAsync(dbContext, row, DateTimeOffset.UtcNow, cancellationToken);
        await RefreshAdHocBatchAsync(dbContext, batch, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
        return false;
    }

    /// <summary>
    /// Frees the row's main job to send at the given time. The row's queue items are loaded if the
    /// collection is empty, and a missing or already finished main is left alone. Changes are not
    /// saved here; the caller's save persists them.
    /// </summary>
    private async Task ReleaseMainJobAsync(
        DesktopDbContext dbContext,
        AdHocBatchRow row,
        DateTimeOffset scheduledTime,
        CancellationToken cancellationToken)
    {
        if (row.QueueItems.Count == 0)
        {
            await dbContext.Entry(row).Collection(entity => entity.QueueItems).LoadAsync(cancellationToken);
        }

        var mainJob = FindSibling(row, CommunicationMessageKind.Main);
        if (mainJob is null ||
            mainJob.Status is CommunicationQueueStatus.Completed or CommunicationQueueStatus.Failed)
        {
            return;
        }

        mainJob.ScheduledTime = scheduledTime;
        mainJob.Status = CommunicationQueueStatus.Pending;
        row.QueueItemId = mainJob.Id;
    }

    /// <summary>
    /// Ad hoc version of the reminder failure handling that also updates the row and batch.
    /// Recipient not on WhatsApp is terminal at once. A session failure pauses the gate and returns
    /// the job and row to in-progress without a retry. Any other error counts toward MaxRetryCount.
    /// </summary>
    private async Task<bool> HandleAdHocSendFailureAsync(
        DesktopDbContext dbContext,
        CommunicationQueueItem job,
        AdHocBatchRow row,
        AdHocBatch batch,
        Exception exception,
        bool cancelMainOnTerminalFailure,
        CancellationToken cancellationToken)
    {
        _logger.LogWarning(exception, "Ad hoc communication job {JobId} failed via provider {Provider}.", job.Id, job.Provider);

        var failureText = Truncate(exception.Message, 2000);

        if (IsWhatsAppDesktop(job.Provider) &&
            WhatsAppSendFailureClassifier.IsRecipientNotOnWhatsApp(exception))
        {
            AddLog(dbContext, job, CommunicationLogStatus.Failed, failureText);
            job.Status = CommunicationQueueStatus.Failed;
            row.Status = AdHocBatchRowStatus.Failed;
            row.LastError = failureText;
            if (cancelMainOnTerminalFailure)
            {
                CancelSiblingMain(row, "Intro failed; main cancelled.");
            }

            await RefreshAdHocBatchAsync(dbContext, batch, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        if (IsWhatsAppDesktop(job.Provider) &&
            WhatsAppSendFailureClassifier.IsSessionFailure(exception))
        {
            _whatsAppSessionGate.PauseForLogin(
                "WhatsApp logged out or is not ready. Log in to WhatsApp Desktop, then click Ready to resume the batch.");
            AddLog(dbContext, job, CommunicationLogStatus.Failed, failureText);
            job.Status = CommunicationQueueStatus.Pending;
            // The row leaves Sending and goes back to the status it had before this attempt, so a
            // main job whose intro already finished keeps that progress.
            row.Status = RestoreInProgressRowStatus(row, job);
            await dbContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        AddLog(dbContext, job, CommunicationLogStatus.Failed, failureText);
        job.RetryCount++;
        // The last error is kept on the row even while retries remain.
        row.LastError = failureText;
        var maxRetries = Math.Max(1, _options.Value.MaxRetryCount);

        if (job.RetryCount >= maxRetries)
        {
            job.Status = CommunicationQueueStatus.Failed;
            row.Status = AdHocBatchRowStatus.Failed;
            if (cancelMainOnTerminalFailure)
            {
                CancelSiblingMain(row, "Intro failed after retries; main cancelled.");
            }

            await RefreshAdHocBatchAsync(dbContext, batch, cancellationToken);
        }
        else
        {
            job.Status = CommunicationQueueStatus.Pending;
            row.Status = RestoreInProgressRowStatus(row, job);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return false;
    }

    /// <summary>
    /// Works out the row status to restore after an interrupted or retried attempt. For a main job
    /// whose intro completed, a log containing "skipped" gives IntroSkipped, otherwise IntroSent.
    /// Every other case gives Pending. The intro's logs must be loaded for this to work.
    /// </summary>
    private static AdHocBatchRowStatus RestoreInProgressRowStatus(
        AdHocBatchRow row,
        CommunicationQueueItem job)
    {
        if (job.MessageKind == CommunicationMessageKind.Main)
        {
            var intro = FindSibling(row, CommunicationMessageKind.Intro, job.Id);
            if (intro is not null && intro.Status == CommunicationQueueStatus.Completed)
            {
                return IsIntroSkipLog(intro)
                    ? AdHocBatchRowStatus.IntroSkipped
                    : AdHocBatchRowStatus.IntroSent;
            }
        }

        return AdHocBatchRowStatus.Pending;
    }

    /// <summary>
    /// Fails the row's main job unless it is missing or already finished, adding the log through
    /// the job's Logs collection. Nothing is saved here.
    /// </summary>
    private static void CancelSiblingMain(AdHocBatchRow row, string reason)
    {
        var mainJob = FindSibling(row, CommunicationMessageKind.Main);
        if (mainJob is null ||
            mainJob.Status is CommunicationQueueStatus.Completed or CommunicationQueueStatus.Failed)
        {
            return;
        }

        mainJob.Status = CommunicationQueueStatus.Failed;
        mainJob.Logs.Add(new CommunicationLog
        {
            Id = Guid.NewGuid(),
            QueueId = mainJob.Id,
            Provider = mainJob.Provider,
            Status = CommunicationLogStatus.Failed,
            Response = reason,
            CreatedOn = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Returns the first queue item of the given kind on the row, optionally excluding one job id,
    /// or null. It reads only the loaded QueueItems collection.
    /// </summary>
    private static CommunicationQueueItem? FindSibling(
        AdHocBatchRow row,
        CommunicationMessageKind kind,
        Guid? exceptJobId = null) =>
        row.QueueItems.FirstOrDefault(item =>
            item.MessageKind == kind &&
            (exceptJobId is null || item.Id != exceptJobId.Value));

    /// <summary>
    /// The match is case-insensitive on any log response, so "Intro skipped — saved contact"
    /// counts.
    /// </summary>
    private static bool IsIntroSkipLog(CommunicationQueueItem intro)
    {
        return intro.Logs.Any(log =>
            log.Response is not null &&
            log.Response.Contains("skipped", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Loads all of the batch's rows so the aggregates are computed over the whole batch; the
    /// caller saves.
    /// </summary>
    private static async Task RefreshAdHocBatchAsync(
        DesktopDbContext dbContext,
        AdHocBatch batch,
        CancellationToken cancellationToken)
    {
        await dbContext.Entry(batch).Collection(entity => entity.Rows).LoadAsync(cancellationToken);
        AdHocSendService.ApplyAggregates(batch);
    }

    /// <summary>
    /// Skips an occurrence that is already closed. Otherwise it loads all the occurrence's steps,
    /// so the completion rule sees every step and not only the one just changed.
    /// </summary>
    private static async Task EnsureOccurrenceCompletedIfAllStepsDoneAsync(
        DesktopDbContext dbContext,
        WorkflowStepInstance step,
        CancellationToken cancellationToken)
    {
        var instance = step.WorkflowInstance;
        if (WorkflowOccurrenceRules.StopsProcessing(instance.Status))
        {
            return;
        }

        await dbContext.Entry(instance).Collection(entity => entity.StepInstances).LoadAsync(cancellationToken);
        WorkflowOccurrenceRules.TryMarkCompletedWhenAllStepsExecuted(instance);
    }

    /// <summary>
    /// Renders the step's template with variables from the customer, work item and occurrence. A
    /// missing step, work item, customer or template throws. A WhatsApp API job whose work item has
    /// a group id goes to "group:" plus the trimmed id, with RecipientType set to group in the
    /// metadata; every other job needs the customer's mobile number.
    /// </summary>
    private async Task<OutboundMessage> BuildReminderOutboundMessageAsync(
        CommunicationQueueItem job,
        CancellationToken cancellationToken)
    {
        var step = job.StepInstance ?? throw new InvalidOperationException("Work item is required to build a communication payload.");
        var workItem = step.WorkflowInstance.WorkItem ?? throw new InvalidOperationException("Work item is required to build a communication payload.");
        var customer = workItem.Customer ?? throw new InvalidOperationException("Customer is required to build a communication payload.");
        var template = step.StepDefinition.Template ?? throw new InvalidOperationException("Template is required to build a communication payload.");

        var variables = TemplateVariableBuilder.Build(customer, workItem, step.WorkflowInstance);
        var body = await _templateRenderer.RenderAsync(template.Content, variables, cancellationToken);

        var usesGroupRecipient =
            string.Equals(job.Provider, "WhatsAppApi", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(workItem.WhatsAppGroupId);

        // The mobile number is required only when the message does not go to a group.
        if (!usesGroupRecipient && string.IsNullOrWhiteSpace(customer.MobileNumber))
        {
            throw new InvalidOperationException("Customer mobile number is required.");
        }

        Dictionary<string, string>? metadata = null;
        if (string.Equals(job.Provider, "WhatsAppApi", StringComparison.OrdinalIgnoreCase))
        {
            metadata = MetaTemplatePlaceholderMapper.BuildCloudApiOutboundMetadata(
                template.MetaTemplateName,
                template.WhatsAppApprovalStatus,
                template.MetaLanguage,
                template.Language,
                template.MetaParameterNames,
                variables,
                contents: [template.Content]);
            MetaTemplatePlaceholderMapper.EnsureCloudApiSendReady(metadata, variables);

            // RecipientType is added after the send-ready check, so the check sees only the
            // template metadata.
            if (usesGroupRecipient)
            {
                metadata["RecipientType"] = "group";
            }
        }
        else if (usesGroupRecipient)
        {
            metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["RecipientType"] = "group",
            };
        }

        return new OutboundMessage
        {
            Recipient = usesGroupRecipient
                ? $"group:{workItem.WhatsAppGroupId!.Trim()}"
                : customer.MobileNumber.Trim(),
            Body = body,
            ProviderName = job.Provider,
            CorrelationId = job.Id.ToString("N"),
            Metadata = metadata,
        };
    }

    /// <summary>
    /// Treats every job found in Processing as an interrupted send and resets it to Pending, so it
    /// is tried again in this same pass. Rows stuck in Sending get back their earlier status; the
    /// includes load sibling jobs and logs for that. Nothing is saved when there are no such jobs.
    /// </summary>
    private static async Task RecoverStuckProcessingAsync(DesktopDbContext dbContext, CancellationToken cancellationToken)
    {
        var stuckJobs = await dbContext.CommunicationQueue
            .Include(job => job.AdHocBatchRow!)
                .ThenInclude(row => row.QueueItems)
                    .ThenInclude(item => item.Logs)
            .Where(job => job.Status == CommunicationQueueStatus.Processing)
            .ToListAsync(cancellationToken);

        if (stuckJobs.Count == 0)
        {
            return;
        }

        foreach (var job in stuckJobs)
        {
            job.Status = CommunicationQueueStatus.Pending;

            var row = job.AdHocBatchRow;
            if (row is not null && row.Status == AdHocBatchRowStatus.Sending)
            {
                row.Status = RestoreInProgressRowStatus(row, job);
            }
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds a log through the context's log set with a new id and UTC timestamp; the caller's save
    /// persists it.
    /// </summary>
    private static void AddLog(DesktopDbContext dbContext, CommunicationQueueItem job, CommunicationLogStatus status, string response)
    {
        dbContext.CommunicationLogs.Add(new CommunicationLog
        {
            Id = Guid.NewGuid(),
            QueueId = job.Id,
            Provider = job.Provider,
            Status = status,
            Response = response,
            CreatedOn = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Provider names come from the enum member names and are compared case-insensitively against
    /// the job's provider string.
    /// </summary>
    private static readonly string WhatsAppDesktopProviderName = CommunicationProvider.WhatsAppDesktop.ToString();

    private static readonly string WhatsAppApiProviderName = CommunicationProvider.WhatsAppApi.ToString();

    private static bool IsWhatsAppDesktop(string provider) =>
        string.Equals(provider, WhatsAppDesktopProviderName, StringComparison.OrdinalIgnoreCase);

    private static bool IsWhatsAppApi(string provider) =>
        string.Equals(provider, WhatsAppApiProviderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, a 2500-character message keeps its first 2000 characters, while one of 2000 or
    /// fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
