/*
 * Counts one calendar month of WhatsAppApi communication logs, split by success or failure and by
 * whether the queue item belongs to a workflow step or an ad hoc batch row.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Communication;

/// <summary>
/// The workflow and ad hoc counts are tallied separately, so a log whose item has neither id, or
/// both, makes them not add up to the totals.
/// </summary>
public sealed class MessageStatsSummary
{
    public int SucceededCount { get; init; }
    public int FailedCount { get; init; }
    public int WorkflowSucceeded { get; init; }
    public int WorkflowFailed { get; init; }
    public int AdHocSucceeded { get; init; }
    public int AdHocFailed { get; init; }
}

public sealed class MessageStatsService : IMessageStatsService
{
    private static readonly string WhatsAppApiProvider = "WhatsAppApi";

    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public MessageStatsService(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<MessageStatsSummary> GetMonthlySummaryAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default)
    {
        // Count logs for the selected calendar month from WhatsApp API providers.
        var monthStart = new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.Zero);
        // The end bound is exclusive, so the window covers exactly one month in UTC.
        var monthEnd = monthStart.AddMonths(1);

        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Only the provider filter runs in the database; every matching log is loaded, and the
        // month window is then applied in memory.
        var logs = (await db.CommunicationLogs.AsNoTracking()
                .Where(log => log.Provider == WhatsAppApiProvider)
                .Select(log => new
                {
                    log.Status,
                    log.CreatedOn,
                    StepInstanceId = log.QueueItem!.StepInstanceId,
                    AdHocBatchRowId = log.QueueItem.AdHocBatchRowId
                })
                .ToListAsync(cancellationToken))
            .Where(log => log.CreatedOn >= monthStart && log.CreatedOn < monthEnd)
            .ToList();

        // A status other than Succeeded or Failed is left out of both lists.
        var succeeded = logs.Where(log => log.Status == Shared.Contracts.Enums.CommunicationLogStatus.Succeeded).ToList();
        var failed = logs.Where(log => log.Status == Shared.Contracts.Enums.CommunicationLogStatus.Failed).ToList();

        return new MessageStatsSummary
        {
            SucceededCount = succeeded.Count,
            FailedCount = failed.Count,
            WorkflowSucceeded = succeeded.Count(log => log.StepInstanceId.HasValue),
            WorkflowFailed = failed.Count(log => log.StepInstanceId.HasValue),
            AdHocSucceeded = succeeded.Count(log => log.AdHocBatchRowId.HasValue),
            AdHocFailed = failed.Count(log => log.AdHocBatchRowId.HasValue)
        };
    }
}
