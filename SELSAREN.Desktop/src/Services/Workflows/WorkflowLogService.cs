/*
 * Reads workflow step history for a log view, with each public method opening its own short-lived
 * context from the factory so calls share no state and can run in any order. SearchAsync and
 * CountAsync both start from ApplySearchFilters, so a page and its total are filtered by the same
 * due-date range, status, module and text. SearchAsync loads one sorted page of steps, then runs a
 * second query for the communication queue items linked to those steps and adds the latest item's
 * status, provider and newest log status to each row.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Workflows;

public sealed class WorkflowLogService(IDbContextFactory<DesktopDbContext> dbContextFactory) : IWorkflowLogService
{
    public async Task<bool> HasAnyAsync(CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await dbContext.WorkflowInstances.AsNoTracking().AnyAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<WorkflowLogFlatItem>> SearchAsync(WorkflowLogSearchRequest request, CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Paging is normalised: a negative Skip becomes 0, and a Take of zero or less becomes 100
        // before clamping to 1..500, so Take 1000 becomes 500 and Take 0 becomes 100.
        var skip = Math.Max(0, request.Skip);
        var take = request.Take <= 0 ? 100 : request.Take;
        take = Math.Clamp(take, 1, 500);

        // The order is newest due date first, then reference number, then step sequence, which
        // keeps one instance's steps together in order and gives Skip/Take a repeatable order
        // between pages.
        var page = await ApplySearchFilters(dbContext, request)
            .OrderByDescending(step => step.WorkflowInstance.DueDate)
            .ThenBy(step => step.WorkflowInstance.WorkItem.ReferenceNumber)
            .ThenBy(step => step.StepDefinition.Sequence)
            .Skip(skip)
            .Take(take)
            .Select(step => new
            {
                Id = step.Id,
                InstanceId = step.WorkflowInstanceId,
                WorkItemId = step.WorkflowInstance.WorkItemId,
                DueDate = step.WorkflowInstance.DueDate,
                CustomerName = step.WorkflowInstance.WorkItem.Customer.DisplayName,
                ReferenceNumber = step.WorkflowInstance.WorkItem.ReferenceNumber,
                WorkItemTitle = step.WorkflowInstance.WorkItem.Title,
                WorkflowName = step.WorkflowInstance.WorkItem.WorkflowDefinition.Name,
                ModuleType = step.WorkflowInstance.WorkItem.ModuleType,
                InstanceStatus = step.WorkflowInstance.Status,
                StepName = step.StepDefinition.Name,
                Sequence = step.StepDefinition.Sequence,
                ScheduledTime = step.ScheduledTime,
                StepStatus = step.Status
            })
            .ToListAsync(cancellationToken);

        // The queue lookup is limited to the ids on this page; an empty page gives an empty id
        // list, so the queue query matches nothing.
        var stepIds = page.Select(step => step.Id).ToList();
        var dueQueue = await dbContext.CommunicationQueue
            .AsNoTracking()
            .Where(item => item.StepInstanceId != null && stepIds.Contains(item.StepInstanceId!.Value))
            .Select(item => new { StepInstanceId = item.StepInstanceId!.Value, item.ScheduledTime, item.Status, item.Provider, Logs = item.Logs.Select(log => new { log.CreatedOn, Status = log.Status.ToString() }).ToList() })
            .ToListAsync(cancellationToken);

        var latestQueueByStep = dueQueue
            .GroupBy(item => item.StepInstanceId)
            .ToDictionary(group => group.Key, group =>
            {
                // Within one step, the queue item with the latest ScheduledTime wins, and its
                // newest log by CreatedOn supplies LogStatus, which stays null when that item has
                // no logs.
                var latestItem = group.OrderByDescending(item => item.ScheduledTime).First();
                var latestLog = latestItem.Logs.OrderByDescending(log => log.CreatedOn).FirstOrDefault();
                return (QueueStatus: latestItem.Status.ToString(), LogStatus: latestLog?.Status, Provider: latestItem.Provider);
            });

        return page.Select(row =>
        {
            // A step with no queue items leaves queue as the default tuple, so QueueStatus,
            // LogStatus and Provider come out null.
            latestQueueByStep.TryGetValue(row.Id, out var queue);
            return new WorkflowLogFlatItem
            {
                StepInstanceId = row.Id,
                InstanceId = row.InstanceId,
                WorkItemId = row.WorkItemId,
                DueDate = row.DueDate,
                CustomerName = row.CustomerName,
                ReferenceNumber = row.ReferenceNumber,
                WorkItemTitle = row.WorkItemTitle,
                WorkflowName = row.WorkflowName,
                ModuleType = row.ModuleType,
                InstanceStatus = row.InstanceStatus,
                StepName = row.StepName,
                Sequence = row.Sequence,
                ScheduledTime = row.ScheduledTime,
                StepStatus = row.StepStatus,
                QueueStatus = queue.QueueStatus,
                LogStatus = queue.LogStatus,
                Provider = queue.Provider
            };
        }).ToList();
    }

    public async Task<int> CountAsync(WorkflowLogSearchRequest request, CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await ApplySearchFilters(dbContext, request).CountAsync(cancellationToken);
    }

    private static IQueryable<WorkflowStepInstance> ApplySearchFilters(DesktopDbContext dbContext, WorkflowLogSearchRequest request)
    {
        // Unset bounds default to 30 days before today (UTC) through 365 days after, and both ends
        // are inclusive in the Where below.
        var from = request.FromDueDate ?? DateOnly.FromDateTime(DateTime.UtcNow.Date.AddDays(-30));
        var to = request.ToDueDate ?? DateOnly.FromDateTime(DateTime.UtcNow.Date.AddDays(365));
        // A null or whitespace-only text becomes empty after trimming, which turns the text filter
        // off.
        var text = request.Text?.Trim() ?? string.Empty;

        IQueryable<WorkflowStepInstance> query = dbContext.WorkflowStepInstances
            .AsNoTracking()
            .Where(step => step.WorkflowInstance.DueDate >= from && step.WorkflowInstance.DueDate <= to);

        if (request.StepStatus is { } stepStatus)
        {
            query = query.Where(step => step.Status == stepStatus);
        }

        if (!string.IsNullOrWhiteSpace(request.ModuleType))
        {
            var module = request.ModuleType.Trim();
            query = query.Where(step => step.WorkflowInstance.WorkItem.ModuleType == module);
        }

        // A step matches when the text appears anywhere in any of these fields; the step name is
        // checked for null first.
        if (text.Length > 0)
        {
            query = query.Where(step =>
                step.WorkflowInstance.WorkItem.ReferenceNumber.Contains(text) ||
                step.WorkflowInstance.WorkItem.Title.Contains(text) ||
                step.WorkflowInstance.WorkItem.Customer.DisplayName.Contains(text) ||
                step.WorkflowInstance.WorkItem.Customer.MobileNumber.Contains(text) ||
                step.WorkflowInstance.WorkItem.WorkflowDefinition.Name.Contains(text) ||
                (step.StepDefinition.Name != null && step.StepDefinition.Name.Contains(text)));
        }

        // The query is returned unexecuted, so SearchAsync can add ordering and paging and
        // CountAsync can count it in the database.
        return query;
    }
}
