/*
 * Keeps each work item's pending workflow occurrence in line with its recurrence rule and workflow
 * definition. It also handles manual actions on reminder steps. Each async public method creates
 * its own short-lived DbContext from the factory and loads tracked entities with the navigation
 * collections it changes. It then updates occurrence and step statuses and saves before returning
 * success. RefreshPendingInstanceAsync is the central path: it cancels or expires stale pending
 * occurrences, then reuses, reopens or creates the occurrence for the requested due date, and
 * EnsureStepInstances aligns that occurrence's steps. Whenever a step's status or schedule
 * changes, CommunicationQueueSync is called to keep its queue jobs consistent.
 */
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Reminders
{
    /// <summary>
    /// Holds no state beyond the context factory, so tracked entities never outlive the call that
    /// loaded them.
    /// </summary>
    public sealed class ReminderEngine : IReminderEngine
    {
        /// <summary>
        /// Each method disposes the context it creates here through a using declaration, so changes
        /// must be saved inside the same method.
        /// </summary>
        private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

        public ReminderEngine(IDbContextFactory<DesktopDbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>
        /// Returns the pending occurrence for dueDate, or a successful null when nothing should be
        /// scheduled; the only failure is a missing work item. Cancellations and expiries made
        /// along the way are saved on every successful path.
        /// </summary>
        public async Task<Result<WorkflowInstance?>> RefreshPendingInstanceAsync(Guid workItemId, DateOnly dueDate, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // The recurrence rule and the definition's steps are loaded with the work item because
            // the status checks, the expiry and EnsureStepInstances all read them.
            var workItem = await dbContext.WorkItems
                .Include(item => item.RecurrenceRule)
                .Include(item => item.WorkflowDefinition).ThenInclude(definition => definition!.Steps)
                .FirstOrDefaultAsync(item => item.Id == workItemId, cancellationToken);
            // Returns before any change, so an unknown id leaves the database untouched.
            if (workItem is null)
            {
                return Result.Failure<WorkflowInstance?>(new Error("work_item_not_found", "Work item was not found.", ErrorType.NotFound));
            }

            // These rows are tracked and include steps and queue items, so status changes made
            // below are saved with their job updates.
            var pendingInstances = await LoadPendingInstancesAsync(dbContext, workItemId, cancellationToken);

            // A missing rule or definition does not count as deactivated, because a null compared
            // with false gives false. Only an explicitly inactive rule or definition, or a work
            // item that is not Active, cancels every pending occurrence.
            if (workItem.Status != WorkItemStatus.Active
                || workItem.RecurrenceRule?.IsActive == false
                || workItem.WorkflowDefinition?.IsActive == false)
            {
                foreach (var activeInstance in pendingInstances)
                {
                    CancelPendingInstance(activeInstance, workItem.WorkflowDefinition);
                }
                await dbContext.SaveChangesAsync(cancellationToken);
                return Result.Success<WorkflowInstance?>(null);
            }

            // Expiry runs first and sets the status to Expired, so the Pending filters on the next
            // lines skip those occurrences. For example, with an end date on the 10th, an
            // occurrence due on the 15th is expired rather than cancelled.
            ExpirePendingBeyondEndDate(pendingInstances, workItem.RecurrenceRule?.EndDate, workItem.WorkflowDefinition);

            // If dueDate lies past the end date, its occurrence was just expired, so this finds
            // nothing.
            var instance = pendingInstances.FirstOrDefault(item => item.DueDate == dueDate && item.Status == WorkflowInstanceStatus.Pending);

            // After this loop, only occurrences due on dueDate stay pending for the work item.
            foreach (var pendingInstance in pendingInstances.Where(item => item.Status == WorkflowInstanceStatus.Pending && item.DueDate != dueDate))
            {
                CancelPendingInstance(pendingInstance, workItem.WorkflowDefinition);
            }

            // The count reads the database, which cannot see the unsaved cancellations above. For
            // that reason the query itself leaves out pending occurrences on other dates.
            var nonCancelledOccurrenceCount = await CountNonCancelledOccurrencesAsync(dbContext, workItemId, dueDate, cancellationToken);

            // An occurrence already pending for the date is kept and its steps realigned; the
            // occurrence-limit check is not applied to it.
            if (instance is not null)
            {
                // From here on a workflow definition is required, as the null-forgiving operator
                // shows.
                EnsureStepInstances(instance, workItem.WorkflowDefinition!, dueDate);
                await dbContext.SaveChangesAsync(cancellationToken);
                return Result.Success(instance);
            }

            // The save below is still needed so the cancellations and expiries above persist even
            // when no occurrence is scheduled.
            if (!CanScheduleOccurrence(dueDate, workItem.RecurrenceRule, nonCancelledOccurrenceCount))
            {
                await dbContext.SaveChangesAsync(cancellationToken);
                return Result.Success<WorkflowInstance?>(null);
            }

            // Any row for this date is looked up whatever its status, so an existing occurrence is
            // reused instead of a second row being added.
            var reopenedInstance = await dbContext.WorkflowInstances
                .Include(entity => entity.StepInstances).ThenInclude(step => step.QueueItems)
                .FirstOrDefaultAsync(entity => entity.WorkItemId == workItemId && entity.DueDate == dueDate, cancellationToken);
            if (reopenedInstance is null)
            {
                var newInstance = new WorkflowInstance
                {
                    Id = Guid.NewGuid(),
                    WorkItemId = workItemId,
                    DueDate = dueDate,
                    Status = WorkflowInstanceStatus.Pending
                };
                dbContext.WorkflowInstances.Add(newInstance);
                // The instance is added to the context before its steps are created, so the new
                // steps are saved along with it.
                EnsureStepInstances(newInstance, workItem.WorkflowDefinition!, dueDate);
                await dbContext.SaveChangesAsync(cancellationToken);
                return Result.Success<WorkflowInstance?>(newInstance);
            }

            // A paid or completed occurrence is settled and is never reopened; the caller gets
            // null.
            if (reopenedInstance is not null && (reopenedInstance.Status == WorkflowInstanceStatus.Paid || reopenedInstance.Status == WorkflowInstanceStatus.Completed))
            {
                await dbContext.SaveChangesAsync(cancellationToken);
                return Result.Success<WorkflowInstance?>(null);
            }

            if (reopenedInstance is not null && (reopenedInstance.Status == WorkflowInstanceStatus.Cancelled || reopenedInstance.Status == WorkflowInstanceStatus.Expired))
            {
                if (!CanScheduleOccurrence(dueDate, workItem.RecurrenceRule, nonCancelledOccurrenceCount))
                {
                    await dbContext.SaveChangesAsync(cancellationToken);
                    return Result.Success<WorkflowInstance?>(null);
                }

                // Reopening clears the completion fields so the row looks like a fresh pending
                // occurrence.
                reopenedInstance.Status = WorkflowInstanceStatus.Pending;
                reopenedInstance.CompletedOn = null;
                reopenedInstance.CompletionReason = null;
            }

            // Statuses not matched above fall through unchanged; the instance only gets its steps
            // realigned.
            EnsureStepInstances(reopenedInstance!, workItem.WorkflowDefinition!, dueDate);
            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success(reopenedInstance);
        }

        /// <summary>
        /// Counts the occurrences that use up the rule's limit: every status except Cancelled, with
        /// pending rows counted only when due on the given date. For example, completed, expired,
        /// pending-on-another-date and cancelled rows give a count of 2.
        /// </summary>
        private static async Task<int> CountNonCancelledOccurrencesAsync(
            DesktopDbContext dbContext,
            Guid workItemId,
            DateOnly excludePendingDueDatesOtherThan,
            CancellationToken cancellationToken)
        {
            return await dbContext.WorkflowInstances.CountAsync(
                instance => instance.WorkItemId == workItemId
                    && instance.Status != WorkflowInstanceStatus.Cancelled
                    && !(instance.Status == WorkflowInstanceStatus.Pending
                        && instance.DueDate != excludePendingDueDatesOtherThan),
                cancellationToken);
        }

        /// <summary>
        /// Cancels every pending occurrence of the work item and reports success even if the work
        /// item does not exist. Without a definition, each pending step has its open jobs cancelled
        /// directly.
        /// </summary>
        public async Task<Result> CancelPendingInstancesAsync(Guid workItemId, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // The work item is read untracked because only its step definitions are needed, and
            // nothing on it is changed.
            var workItem = await dbContext.WorkItems
                .Include(item => item.WorkflowDefinition!)
                .ThenInclude(definition => definition.Steps)
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == workItemId, cancellationToken);
            var pendingInstances = await LoadPendingInstancesAsync(dbContext, workItemId, cancellationToken);

            foreach (var instance in pendingInstances)
            {
                CancelPendingInstance(instance, workItem?.WorkflowDefinition);
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        /// <summary>
        /// Completes only the earliest pending occurrence by due date; with none pending it
        /// succeeds without changes.
        /// </summary>
        public async Task<Result> CompletePendingInstanceAsync(Guid workItemId, string? completionReason = null, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            var workItem = await dbContext.WorkItems
                .Include(item => item.WorkflowDefinition!)
                .ThenInclude(definition => definition.Steps)
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == workItemId, cancellationToken);
            var pendingInstance = await dbContext.WorkflowInstances
                .Include(instance => instance.StepInstances)
                .ThenInclude(step => step.QueueItems)
                .Where(instance => instance.WorkItemId == workItemId && instance.Status == WorkflowInstanceStatus.Pending)
                .OrderBy(instance => instance.DueDate)
                .FirstOrDefaultAsync(cancellationToken);

            if (pendingInstance is null)
            {
                return Result.Success();
            }

            pendingInstance.Status = WorkflowInstanceStatus.Completed;
            pendingInstance.CompletedOn = DateTimeOffset.UtcNow;
            // A blank or whitespace reason becomes "Paid"; any other reason is stored trimmed.
            pendingInstance.CompletionReason = string.IsNullOrWhiteSpace(completionReason) ? "Paid" : completionReason.Trim();
            // Pending steps of the completed occurrence are cancelled so no further reminders go
            // out for it.
            CancelPendingSteps(pendingInstance, workItem?.WorkflowDefinition);

            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        /// <summary>
        /// Refreshes every active work item, using its StartDate as the due date. It stops at the
        /// first failure, but refreshes already done stay saved because each one commits in its own
        /// context.
        /// </summary>
        public async Task<Result> RefreshActiveWorkItemsAsync(CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // Only the id and start date are read, untracked, since each refresh reloads what it
            // needs.
            var workItems = await dbContext.WorkItems
                .AsNoTracking()
                .Where(item => item.Status == WorkItemStatus.Active)
                .Select(item => new { item.Id, item.StartDate })
                .ToListAsync(cancellationToken);

            foreach (var item in workItems)
            {
                var result = await RefreshPendingInstanceAsync(item.Id, item.StartDate, cancellationToken);
                if (result.IsFailure)
                {
                    return Result.Failure(result.Error);
                }
            }

            return Result.Success();
        }

        /// <summary>
        /// Computes the next due date after fromDate. An interval below 1 is treated as 1, so a
        /// zero or negative interval still moves forward.
        /// </summary>
        public DateOnly AdvanceDueDate(DateOnly fromDate, RecurrenceRule rule)
        {
            var interval = Math.Max(1, rule.Interval);

            // When a day of the month is set, anchored advancing is handed to
            // CalendarScheduleCalculator.
            if (rule.DayOfMonth is { } dayOfMonth)
            {
                return CalendarScheduleCalculator.AdvanceAnchor(fromDate, rule.Frequency, interval, dayOfMonth);
            }

            // DateOnly.AddMonths and AddYears clamp to the last valid day; Monthly with interval 1
            // from the 31st of a month lands on the 30th of a 30-day month. Any other frequency
            // advances one year.
            return rule.Frequency switch
            {
                RecurrenceFrequency.Daily => fromDate.AddDays(interval),
                RecurrenceFrequency.Weekly => fromDate.AddDays(7 * interval),
                RecurrenceFrequency.Monthly => fromDate.AddMonths(interval),
                RecurrenceFrequency.Yearly => fromDate.AddYears(interval),
                _ => fromDate.AddYears(1)
            };
        }

        /// <summary>
        /// Decides whether an occurrence may be scheduled. Without a rule there is no limit; an
        /// inactive rule blocks everything.
        /// </summary>
        public bool CanScheduleOccurrence(DateOnly dueDate, RecurrenceRule? rule, int nonCancelledOccurrenceCount)
        {
            if (rule is null)
            {
                return true;
            }

            if (!rule.IsActive)
            {
                return false;
            }

            // The end date is inclusive: a due date equal to it may still be scheduled.
            if (rule.EndDate is { } endDate && dueDate > endDate)
            {
                return false;
            }

            // A limit of zero or less means no cap. With a limit of 3, a count of 2 allows
            // scheduling and a count of 3 blocks it.
            if (rule.MaxOccurrences is { } maxOccurrences && maxOccurrences > 0 && nonCancelledOccurrenceCount >= maxOccurrences)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the first reminder of the earliest pending occurrence at once, but only when that
        /// reminder falls due today.
        /// </summary>
        public async Task<Result> TriggerFirstStepImmediatelyAsync(Guid workItemId, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            var instance = await dbContext.WorkflowInstances
                .Include(entity => entity.StepInstances)
                .ThenInclude(step => step.QueueItems)
                .Include(entity => entity.StepInstances)
                .ThenInclude(step => step.StepDefinition)
                .Where(entity => entity.WorkItemId == workItemId && entity.Status == WorkflowInstanceStatus.Pending)
                .OrderBy(entity => entity.DueDate)
                .FirstOrDefaultAsync(cancellationToken);

            if (instance is null)
            {
                return Result.Failure(new Error("occurrence_not_pending", "No pending occurrence exists to trigger.", ErrorType.Validation));
            }

            // The first step is the pending step with an active definition and the lowest
            // Sequence; steps already sent, failed or skipped are passed over.
            var step = instance.StepInstances
                .Where(step => step.Status == WorkflowStepInstanceStatus.Pending && step.StepDefinition.IsActive)
                .OrderBy(step => step.StepDefinition.Sequence)
                .FirstOrDefault();
            if (step is null)
            {
                return Result.Failure(new Error("step_not_retryable", "No pending first reminder step was found.", ErrorType.Validation));
            }

            // Only this step's sequence and offset are passed, so the date reflects this step
            // alone.
            var firstReminderDate = FirstReminderCalculator.Calculate(
                instance.DueDate,
                [(step.StepDefinition.Sequence, step.StepDefinition.OffsetDays, true)]);
            // Today comes from the local clock, so the check depends on the machine's time zone.
            var today = DateOnly.FromDateTime(DateTime.Today);
            if (firstReminderDate != today)
            {
                return Result.Failure(new Error("step_not_retryable", "Immediate trigger is only allowed when the first reminder is today.", ErrorType.Validation));
            }

            // The step and its queue items are tracked, so the scheduling changes are persisted by
            // the save that follows.
            CommunicationQueueSync.ScheduleImmediately(step);
            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        /// <summary>
        /// Requeues one failed step. The step must exist, belong to a pending occurrence and have
        /// Failed status, checked in that order.
        /// </summary>
        public async Task<Result> RetryFailedStepAsync(Guid stepInstanceId, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // Queue items and their logs are loaded and tracked so RequeueFailedStep can use them
            // and its changes are saved.
            var step = await dbContext.WorkflowStepInstances
                .Include(entity => entity.WorkflowInstance)
                .Include(entity => entity.StepDefinition)
                .Include(entity => entity.QueueItems)
                .ThenInclude(job => job.Logs)
                .FirstOrDefaultAsync(entity => entity.Id == stepInstanceId, cancellationToken);
            if (step is null)
            {
                return Result.Failure(new Error("step_instance_not_found", "Workflow step was not found.", ErrorType.NotFound));
            }

            if (step.WorkflowInstance.Status != WorkflowInstanceStatus.Pending)
            {
                return Result.Failure(new Error("occurrence_not_pending", "Only steps on a pending occurrence can be retried.", ErrorType.Validation));
            }

            if (step.Status != WorkflowStepInstanceStatus.Failed)
            {
                return Result.Failure(new Error("step_not_retryable", "Only failed steps can be retried.", ErrorType.Validation));
            }

            CommunicationQueueSync.RequeueFailedStep(step, step.StepDefinition!);
            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        /// <summary>
        /// Mirrors RetryFailedStepAsync for a single Skipped step, with a fixed reason passed to
        /// the requeue.
        /// </summary>
        public async Task<Result> ProcessSkippedStepAsync(Guid stepInstanceId, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            var step = await dbContext.WorkflowStepInstances
                .Include(entity => entity.WorkflowInstance)
                .Include(entity => entity.StepDefinition)
                .Include(entity => entity.QueueItems)
                .ThenInclude(job => job.Logs)
                .FirstOrDefaultAsync(entity => entity.Id == stepInstanceId, cancellationToken);
            if (step is null)
            {
                return Result.Failure(new Error("step_instance_not_found", "Workflow step was not found.", ErrorType.NotFound));
            }

            if (step.WorkflowInstance.Status != WorkflowInstanceStatus.Pending)
            {
                return Result.Failure(new Error("occurrence_not_pending", "Only steps on a pending occurrence can be processed.", ErrorType.Validation));
            }

            if (step.Status != WorkflowStepInstanceStatus.Skipped)
            {
                return Result.Failure(new Error("step_not_retryable", "Only skipped steps can be processed manually.", ErrorType.Validation));
            }

            CommunicationQueueSync.RequeueSkippedStep(step, step.StepDefinition!, "Manual process (skipped).");
            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        /// <summary>
        /// Requeues every skipped step on a pending occurrence whose scheduled time falls on
        /// sendDay, and returns how many were queued.
        /// </summary>
        public async Task<Result<int>> ProcessSkippedStepsForDayAsync(DateOnly sendDay, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // All skipped steps on pending occurrences are loaded first; the day filter then runs
            // in memory through ToLocalDate.
            var skippedSteps = await dbContext.WorkflowStepInstances
                .Include(entity => entity.WorkflowInstance)
                .Include(entity => entity.StepDefinition)
                .Include(entity => entity.QueueItems)
                .ThenInclude(job => job.Logs)
                .Where(entity => entity.Status == WorkflowStepInstanceStatus.Skipped
                    && entity.WorkflowInstance.Status == WorkflowInstanceStatus.Pending)
                .ToListAsync(cancellationToken);

            var queued = 0;
            foreach (var step in skippedSteps)
            {
                if (CommunicationQueueSync.ToLocalDate(step.ScheduledTime) != sendDay)
                {
                    continue;
                }

                CommunicationQueueSync.RequeueSkippedStep(step, step.StepDefinition!, "Manual batch process (skipped).");
                queued++;
            }

            // Nothing is saved when no step matched; the result is then zero.
            if (queued > 0)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }

            return Result.Success(queued);
        }

        /// <summary>
        /// Applies the same filter as ProcessSkippedStepsForDayAsync without changing anything, so
        /// it reports how many steps that method would queue with the same data.
        /// </summary>
        public async Task<int> CountSkippedStepsForDayAsync(DateOnly sendDay, CancellationToken cancellationToken = default)
        {
            using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            var skippedSteps = await dbContext.WorkflowStepInstances
                .AsNoTracking()
                .Include(entity => entity.WorkflowInstance)
                .Where(entity => entity.Status == WorkflowStepInstanceStatus.Skipped
                    && entity.WorkflowInstance.Status == WorkflowInstanceStatus.Pending)
                .ToListAsync(cancellationToken);

            return skippedSteps.Count(step => CommunicationQueueSync.ToLocalDate(step.ScheduledTime) == sendDay);
        }

        /// <summary>
        /// Returns tracked pending occurrences with their steps and queue items, ready to be
        /// cancelled or expired.
        /// </summary>
        private static async Task<List<WorkflowInstance>> LoadPendingInstancesAsync(
            DesktopDbContext dbContext,
            Guid workItemId,
            CancellationToken cancellationToken)
        {
            return await dbContext.WorkflowInstances
                .Include(instance => instance.StepInstances)
                .ThenInclude(step => step.QueueItems)
                .Where(instance => instance.WorkItemId == workItemId && instance.Status == WorkflowInstanceStatus.Pending)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Without an end date nothing expires. Occurrences due exactly on the end date stay
        /// pending; only later ones expire.
        /// </summary>
        private static void ExpirePendingBeyondEndDate(
            IReadOnlyList<WorkflowInstance> pendingInstances,
            DateOnly? endDate,
            WorkflowDefinition? workflowDefinition)
        {
            if (endDate is null)
            {
                return;
            }

            foreach (var instance in pendingInstances.Where(instance => instance.Status == WorkflowInstanceStatus.Pending && instance.DueDate > endDate.Value))
            {
                ExpirePendingInstance(instance, workflowDefinition);
            }
        }

        /// <summary>
        /// Differs from ExpirePendingInstance only in the status given to the occurrence; both
        /// close the pending steps the same way.
        /// </summary>
        private static void CancelPendingInstance(WorkflowInstance instance, WorkflowDefinition? workflowDefinition)
        {
            instance.Status = WorkflowInstanceStatus.Cancelled;
            CancelPendingSteps(instance, workflowDefinition);
        }

        private static void ExpirePendingInstance(WorkflowInstance instance, WorkflowDefinition? workflowDefinition)
        {
            instance.Status = WorkflowInstanceStatus.Expired;
            CancelPendingSteps(instance, workflowDefinition);
        }

        /// <summary>
        /// Only Pending steps are changed; steps already sent, failed or skipped keep their status.
        /// EnsurePendingJob runs after the status is set to Cancelled, so it works from the new
        /// status. When no definition is found for a step, its open jobs are cancelled directly.
        /// </summary>
        private static void CancelPendingSteps(WorkflowInstance instance, WorkflowDefinition? workflowDefinition)
        {
            var definitionsById = workflowDefinition?.Steps.ToDictionary(step => step.Id);

            foreach (var step in instance.StepInstances.Where(step => step.Status == WorkflowStepInstanceStatus.Pending))
            {
                step.Status = WorkflowStepInstanceStatus.Cancelled;
                if (definitionsById is not null && definitionsById.TryGetValue(step.StepDefinitionId, out var definition))
                {
                    CommunicationQueueSync.EnsurePendingJob(step, definition);
                }
                else
                {
                    CommunicationQueueSync.CancelOpenJobs(step, "Cancelled before send.");
                }
            }
        }

        /// <summary>
        /// Aligns an occurrence's steps with the definition in three passes. First, pending steps
        /// whose definition is missing or inactive are cancelled, and the rest are rescheduled.
        /// Second, every active definition gets a step, with skipped or cancelled ones reopened.
        /// Third, queue jobs are reconciled. Each send day is dueDate plus OffsetDays at the
        /// preferred send time, so an offset of -3 on a due day of the 20th gives the 17th.
        /// </summary>
        private static void EnsureStepInstances(WorkflowInstance instance, WorkflowDefinition workflowDefinition, DateOnly dueDate)
        {
            var definitionsById = workflowDefinition.Steps.ToDictionary(step => step.Id);
            var activeDefinitions = workflowDefinition.Steps
                .Where(step => step.IsActive)
                .OrderBy(step => step.Sequence)
                .ToList();

            foreach (var pendingStep in instance.StepInstances.Where(step => step.Status == WorkflowStepInstanceStatus.Pending))
            {
                if (!definitionsById.TryGetValue(pendingStep.StepDefinitionId, out var definition) || !definition.IsActive)
                {
                    pendingStep.Status = WorkflowStepInstanceStatus.Cancelled;
                    CommunicationQueueSync.CancelOpenJobs(pendingStep, "Cancelled before send.");
                    continue;
                }

                var scheduledTime = PreferredSendScheduler.OnDate(
                    dueDate.AddDays(definition.OffsetDays),
                    workflowDefinition.PreferredSendTime);
                if (pendingStep.ScheduledTime != scheduledTime)
                {
                    pendingStep.ScheduledTime = scheduledTime;
                }
            }

            foreach (var stepDefinition in activeDefinitions)
            {
                // Each definition is matched to at most one existing step; the first match is
                // used.
                var existingStep = instance.StepInstances.FirstOrDefault(step => step.StepDefinitionId == stepDefinition.Id);
                if (existingStep is not null)
                {
                    // Only skipped or cancelled steps are reopened; failed or executed steps keep
                    // their state and history.
                    if (existingStep.Status is WorkflowStepInstanceStatus.Skipped or WorkflowStepInstanceStatus.Cancelled)
                    {
                        existingStep.Status = WorkflowStepInstanceStatus.Pending;
                        existingStep.ExecutedOn = null;
                        existingStep.ScheduledTime = PreferredSendScheduler.OnDate(
                            dueDate.AddDays(stepDefinition.OffsetDays),
                            workflowDefinition.PreferredSendTime);
                    }

                    continue;
                }

                // The new step is added to a tracked instance's collection, so the save that
                // follows inserts it.
                instance.StepInstances.Add(new WorkflowStepInstance
                {
                    Id = Guid.NewGuid(),
                    WorkflowInstanceId = instance.Id,
                    StepDefinitionId = stepDefinition.Id,
                    ScheduledTime = PreferredSendScheduler.OnDate(dueDate.AddDays(stepDefinition.OffsetDays), workflowDefinition.PreferredSendTime),
                    Status = WorkflowStepInstanceStatus.Pending
                });
            }

            // This pass covers every step with a known definition, whatever its status, so each
            // one's jobs match its status after the changes above.
            foreach (var stepInstance in instance.StepInstances)
            {
                if (definitionsById.TryGetValue(stepInstance.StepDefinitionId, out var definition))
                {
                    CommunicationQueueSync.EnsurePendingJob(stepInstance, definition);
                }
            }
        }
    }
}
