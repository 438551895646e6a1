/*
 * Builds the dashboard's list of attention items from local checks: the auto-start setting, the
 * WhatsApp Desktop pause gate, reminders skipped or failed this month, pending jobs due today that
 * cannot send, and license expiry. GetAttentionItemsAsync runs these checks in a fixed order and
 * appends one item for each problem it finds, so the list follows that order and is empty when
 * nothing needs attention. All database checks share one context created per call, and the
 * skipped-reminder count and license warning come from private helpers. Several queries load rows
 * first and then apply the month or date filter in memory.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Shared.Contracts.Enums;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Ops;

/// <summary>Aggregates dashboard attention items from local state.</summary>
public sealed class OpsHealthService : IOpsHealthService
{
    /// <summary>
    /// A warning is raised only when the time left is above zero and at most 14 days: 10 days left
    /// gives a warning, while 20 days left or an already expired license gives none.
    /// </summary>
    private static readonly TimeSpan LicenseWarningWindow = TimeSpan.FromDays(14);
    /// <summary>
    /// Matched case-sensitively against the start of a log's Response to tell missed-send-day skips
    /// apart from other skips.
    /// </summary>
    private const string MissedSendDayPrefix = "Missed send day";

    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly IDesktopShortcutService _desktopShortcutService;
    private readonly IWhatsAppApiOnboardingService _whatsAppApiOnboardingService;
    private readonly IWhatsAppDesktopSessionGate _whatsAppSessionGate;
    private readonly ILicensingService _licensingService;

    public OpsHealthService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        IDesktopShortcutService desktopShortcutService,
        IWhatsAppApiOnboardingService whatsAppApiOnboardingService,
        IWhatsAppDesktopSessionGate whatsAppSessionGate,
        ILicensingService licensingService)
    {
        _dbContextFactory = dbContextFactory;
        _desktopShortcutService = desktopShortcutService;
        _whatsAppApiOnboardingService = whatsAppApiOnboardingService;
        _whatsAppSessionGate = whatsAppSessionGate;
        _licensingService = licensingService;
    }

    public async Task<IReadOnlyList<OpsHealthItem>> GetAttentionItemsAsync(CancellationToken cancellationToken = default)
    {
        var items = new List<OpsHealthItem>();

        // The auto-start and pause-gate checks need no database, so they run before the context is
        // created.
        if (!_desktopShortcutService.IsAutoStartEnabled())
        {
            items.Add(new OpsHealthItem
            {
                Code = "AutoStartOff",
                Message = "Windows sign-in auto-start is off. Reminders only send while FlowDesk is running — enable auto-start in Settings.",
                Action = OpsHealthAction.OpenSettings
            });
        }

        if (_whatsAppSessionGate.IsPaused)
        {
            // A null or whitespace PauseMessage falls back to a fixed text, so the item's message
            // never starts empty.
            var gateMessage = string.IsNullOrWhiteSpace(_whatsAppSessionGate.PauseMessage)
                ? "WhatsApp Desktop is not Ready."
                : _whatsAppSessionGate.PauseMessage;

            items.Add(new OpsHealthItem
            {
                Code = "WhatsAppDesktopPaused",
                Message = gateMessage + " Desktop-provider jobs stay pending until you click Ready.",
                Action = OpsHealthAction.None
            });
        }

        // The context is disposed when the method returns; every query below uses it.
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // This is midnight on the first of the current local month but with a zero offset, so
        // comparisons below treat it as that instant in UTC.
        var monthStart = new DateTimeOffset(today.Year, today.Month, 1, 0, 0, 0, TimeSpan.Zero);

        var skippedSendDays = await CountSkippedMissedSendDaysAsync(dbContext, monthStart, cancellationToken);
        if (skippedSendDays > 0)
        {
            items.Add(new OpsHealthItem
            {
                Code = "SkippedReminders",
                Message = $"{skippedSendDays} reminder(s) were skipped this month because the PC was off or the send day was missed. Open Reminder history to process them.",
                Action = OpsHealthAction.OpenReminderHistory
            });
        }

        // Every failed log is loaded and the month filter is applied in memory on the returned
        // CreatedOn values.
        var failedLogDates = await dbContext.CommunicationLogs
            .AsNoTracking()
            .Where(log => log.Status == CommunicationLogStatus.Failed)
            .Select(log => log.CreatedOn)
            .ToListAsync(cancellationToken);
        var failedThisMonthLegacy = failedLogDates.Count(createdOn => createdOn >= monthStart);

        // Null ExecutedOn rows are excluded in the query; only failed steps with an execution time
        // on or after monthStart are counted.
        var failedThisMonthStepInstances = (await dbContext.WorkflowStepInstances
            .AsNoTracking()
            .Where(step => step.Status == WorkflowStepInstanceStatus.Failed && step.ExecutedOn != null)
            .Select(step => step.ExecutedOn)
            .ToListAsync(cancellationToken))
            .Count(executedOn => executedOn >= monthStart);

        // The total adds failed communication logs and failed workflow steps; the two counts are
        // kept separate until here.
        var failedThisMonth = failedThisMonthLegacy + failedThisMonthStepInstances;

        if (failedThisMonth > 0)
        {
            items.Add(new OpsHealthItem
            {
                Code = "FailedSends",
                Message = $"{failedThisMonth} failed send(s) this month. Review Reminder history or Cost dashboard.",
                Action = OpsHealthAction.OpenCostDashboard
            });
        }

        var queueToday = await dbContext.CommunicationQueue
            .AsNoTracking()
            .Where(job => job.Status == CommunicationQueueStatus.Pending)
            .Select(job => new { job.Provider, job.ScheduledTime })
            .ToListAsync(cancellationToken);

        // Each ScheduledTime is converted to a local date and compared with today's local date.
        var dueTodayJobs = queueToday
            .Where(job => CommunicationQueueSync.ToLocalDate(job.ScheduledTime) == today)
            .ToList();

        if (dueTodayJobs.Count > 0)
        {
            // Onboarding state is only queried when at least one pending job is due today.
            var apiOnboardingComplete = await _whatsAppApiOnboardingService.IsCompleteAsync(cancellationToken);
            // Provider names are compared ordinally, so a differently cased name matches neither
            // check.
            var needsApiActivation = dueTodayJobs.Any(job =>
                string.Equals(job.Provider, "WhatsAppApi", StringComparison.Ordinal)
                && !apiOnboardingComplete);
            var needsWhatsAppReady = dueTodayJobs.Any(job =>
                string.Equals(job.Provider, "WhatsAppDesktop", StringComparison.Ordinal)
                && _whatsAppSessionGate.IsPaused);

            // When both conditions hold, the API case wins both the message and the action. The
            // count shown is every job due today, so 3 due jobs with only 1 on WhatsAppApi still
            // reports 3.
            if (needsApiActivation || needsWhatsAppReady)
            {
                items.Add(new OpsHealthItem
                {
                    Code = "TodayQueueStuck",
                    Message = needsApiActivation
                        ? $"{dueTodayJobs.Count} send(s) are due today but WhatsApp API setup is incomplete."
                        : $"{dueTodayJobs.Count} send(s) are due today but WhatsApp Desktop is not Ready.",
                    Action = needsApiActivation ? OpsHealthAction.OpenApiOnboarding : OpsHealthAction.None
                });
            }
        }

        // The license check runs last, so its item is always at the end of the list when present.
        var licenseWarning = await BuildLicenseWarningAsync(cancellationToken);
        if (licenseWarning is not null)
        {
            items.Add(licenseWarning);
        }

        return items;
    }

    /// <summary>
    /// Counts distinct skipped workflow steps executed this month that have a log whose Response
    /// starts with MissedSendDayPrefix.
    /// </summary>
    private static async Task<int> CountSkippedMissedSendDaysAsync(
        DesktopDbContext dbContext,
        DateTimeOffset monthStart,
        CancellationToken cancellationToken)
    {
        var failedSteps = await dbContext.WorkflowStepInstances
            .AsNoTracking()
            .Where(step => step.Status == WorkflowStepInstanceStatus.Skipped && step.ExecutedOn != null)
            .Select(step => new { step.Id, step.ExecutedOn })
            .ToListAsync(cancellationToken);

        // Skipped steps are filtered to the current month in memory and kept as a set for fast
        // lookup against the logs.
        var skippedStepIds = failedSteps
            .Where(step => step.ExecutedOn >= monthStart)
            .Select(step => step.Id)
            .ToHashSet();

        // Returning early avoids loading the communication logs when nothing was skipped this
        // month.
        if (skippedStepIds.Count == 0)
        {
            return 0;
        }

        var logs = await dbContext.CommunicationLogs
            .AsNoTracking()
            .Where(log => log.QueueItem.StepInstanceId != null && log.Response != null)
            .Select(log => new { StepInstanceId = log.QueueItem.StepInstanceId!.Value, log.Response })
            .ToListAsync(cancellationToken);

        // Distinct makes a step with several matching logs count once; two missed-send-day logs
        // for the same step add 1.
        return logs
            .Where(log => skippedStepIds.Contains(log.StepInstanceId) && log.Response!.StartsWith(MissedSendDayPrefix, StringComparison.Ordinal))
            .Select(log => log.StepInstanceId)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Takes the expiry date from a successful, valid validation result. Otherwise it falls back to
    /// the stored current license, which still gives a date when validation fails or reports the
    /// license as invalid. It returns null when neither gives a date.
    /// </summary>
    private async Task<OpsHealthItem?> BuildLicenseWarningAsync(CancellationToken cancellationToken)
    {
        var validation = await _licensingService.ValidateAsync(cancellationToken);
        DateTimeOffset? expiresAt = null;

        if (validation.IsSuccess && validation.Value?.IsValid == true)
        {
            expiresAt = validation.Value.ExpiresAtUtc;
        }
        else
        {
            var license = await _licensingService.GetCurrentAsync(cancellationToken);
            if (license.IsSuccess)
            {
                expiresAt = license.Value?.ExpiresAtUtc;
            }
        }

        if (expiresAt is null)
        {
            return null;
        }

        // Both values are DateTimeOffset, so the subtraction compares instants regardless of their
        // offsets.
        var remaining = expiresAt.Value - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero || remaining > LicenseWarningWindow)
        {
            return null;
        }

        return new OpsHealthItem
        {
            Code = "LicenseEndingSoon",
            Message = $"License expires on {expiresAt:u}. Renew before then to avoid interruption.",
            Action = OpsHealthAction.None
        };
    }
}
