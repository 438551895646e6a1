using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Ops;

/// <summary>
/// Pending steps of the pending occurrence of active work items. SQLite under EF Core 3.1 can
/// neither compare nor order DateTimeOffset, so the rows are filtered by status in SQL and dated,
/// ordered and counted here; the set stays small, one open occurrence per work item.
/// </summary>
public sealed class UpcomingReminderQuery : IUpcomingReminderQuery
{
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public UpcomingReminderQuery(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<UpcomingReminderSummary> GetUpcomingAsync(int take = 10, CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var pending = await db.WorkflowStepInstances.AsNoTracking()
            .Where(step => step.Status == WorkflowStepInstanceStatus.Pending
                && step.WorkflowInstance!.Status == WorkflowInstanceStatus.Pending
                && step.WorkflowInstance.WorkItem!.Status == WorkItemStatus.Active)
            .Select(step => new UpcomingReminderItem
            {
                StepInstanceId = step.Id,
                ScheduledTime = step.ScheduledTime,
                CustomerName = step.WorkflowInstance!.WorkItem!.Customer!.DisplayName,
                Reference = step.WorkflowInstance.WorkItem.ReferenceNumber,
                StepName = step.StepDefinition!.Name ?? string.Empty
            })
            .ToListAsync(cancellationToken);

        // A pending step from an earlier day is skipped by the queue as a missed send day, so it
        // will not fire and is left out; today's and later ones are counted by local day.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var upcoming = pending
            .Where(item => CommunicationQueueSync.ToLocalDate(item.ScheduledTime) >= today)
            .OrderBy(item => item.ScheduledTime)
            .ToList();
        var todayCount = upcoming.Count(item => CommunicationQueueSync.ToLocalDate(item.ScheduledTime) == today);

        return new UpcomingReminderSummary
        {
            Items = upcoming.Take(Math.Max(0, take)).ToList(),
            TodayCount = todayCount,
            FutureCount = upcoming.Count - todayCount
        };
    }
}
