/*
 * Reads and writes work items, giving each public call its own database context from the injected
 * factory and disposing it on return. Search and count build on one shared filter query, and list
 * and detail results are mapped into view models whose policy fields are parsed from the item's
 * JSON metadata. Status changes, occurrence completion and upsert save to the database first. Only
 * then do they ask the reminder engine to refresh, cancel, complete or trigger the item's pending
 * workflow instances. Upsert checks the module, filing type, reference and customer, and resolves
 * a workflow definition, before it creates or updates the item and its recurrence rule.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Modules.WorkItems;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Reminders;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.WorkItems;

/// <summary>
/// Holds no context or cached data of its own, only the three injected dependencies, so calls on
/// one instance share no change tracking.
/// </summary>
public sealed class WorkItemService : IWorkItemService
{
    /// <summary>
    /// Each method creates its context from this factory with `using`, so entities are tracked only
    /// within that method's call.
    /// </summary>
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly IReminderEngine _reminderEngine;
    private readonly IFilingTypeCatalog _filingTypeCatalog;

    public WorkItemService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        IReminderEngine reminderEngine,
        IFilingTypeCatalog filingTypeCatalog)
    {
        _dbContextFactory = dbContextFactory;
        _reminderEngine = reminderEngine;
        _filingTypeCatalog = filingTypeCatalog;
    }

    /// <summary>
    /// Matches module, reference and filing type exactly after trimming; a blank or null filing
    /// type becomes null so the lookup targets items stored without one.
    /// </summary>
    public async Task<WorkItem?> FindByReferenceAsync(
        string moduleType,
        string referenceNumber,
        CancellationToken cancellationToken = default,
        string? filingTypeCode = null)
    {
        var normalizedModule = moduleType?.Trim() ?? string.Empty;
        var normalizedReference = referenceNumber?.Trim() ?? string.Empty;
        // An empty module or reference returns null before any context is opened.
        if (normalizedModule.Length == 0 || normalizedReference.Length == 0)
        {
            return null;
        }

        var normalizedFilingType = string.IsNullOrWhiteSpace(filingTypeCode)
            ? null
            : filingTypeCode.Trim();

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The item is loaded untracked and its context is disposed on return, so changing the
        // returned entity saves nothing; the recurrence rule is included for callers that need it.
        return await dbContext.WorkItems.AsNoTracking()
            .Include(workItem => workItem.RecurrenceRule)
            .FirstOrDefaultAsync(
                workItem => workItem.ModuleType == normalizedModule
                    && workItem.ReferenceNumber == normalizedReference
                    && workItem.FilingTypeCode == normalizedFilingType,
                cancellationToken);
    }

    /// <summary>
    /// Orders by start date and then reference number so pages stay stable between calls. A
    /// negative skip becomes 0 and take is clamped to 1..500; for example take 0 yields 1 row and
    /// take 1000 yields 500.
    /// </summary>
    public async Task<IReadOnlyList<LicWorkItemListItem>> SearchAsync(
        string? query,
        WorkItemStatus? status,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default,
        string moduleType = "LIC")
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var pageItems = await ApplySearchFilters(dbContext, query, status, moduleType)
            .OrderBy(workItem => workItem.StartDate)
            .ThenBy(workItem => workItem.ReferenceNumber)
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 500))
            .ToListAsync(cancellationToken);

        // Attachment counts come from a second query grouped by work item, limited to the ids on
        // this page. Items with no attachments are absent from the dictionary, and
        // GetValueOrDefault turns that into 0.
        var workItemIds = pageItems.Select(workItem => workItem.Id).ToList();
        var attachmentCounts = await dbContext.WorkItemAttachments.AsNoTracking()
            .Where(attachment => workItemIds.Contains(attachment.WorkItemId))
            .GroupBy(attachment => attachment.WorkItemId)
            .Select(group => new { WorkItemId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(group => group.WorkItemId, group => group.Count, cancellationToken);

        return pageItems.Select(workItem => MapListItem(workItem, attachmentCounts.GetValueOrDefault(workItem.Id))).ToList();
    }

    /// <summary>
    /// Uses the same filters as SearchAsync without ordering or paging, so the total matches what
    /// paging through SearchAsync would return.
    /// </summary>
    public async Task<int> CountAsync(
        string? query,
        WorkItemStatus? status,
        CancellationToken cancellationToken = default,
        string moduleType = "LIC")
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await ApplySearchFilters(dbContext, query, status, moduleType).CountAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike SetStatusAsync, there is no module filter here. Customer and workflow definition are
    /// included because MapDetail reads both.
    /// </summary>
    public async Task<LicWorkItemDetail?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var workItem = await dbContext.WorkItems.AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.WorkflowDefinition)
            .Include(item => item.RecurrenceRule)
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken);

        return workItem is null ? null : MapDetail(workItem);
    }

    /// <summary>
    /// Considers active, non-deleted definitions for the module. When no filing type is given,
    /// definitions of every filing type qualify.
    /// </summary>
    public async Task<WorkflowDefinition?> FindDefaultWorkflowAsync(
        string moduleType,
        CancellationToken cancellationToken = default,
        string? filingTypeCode = null)
    {
        var normalizedModule = moduleType?.Trim() ?? string.Empty;
        if (normalizedModule.Length == 0)
        {
            return null;
        }

        var normalizedFilingType = string.IsNullOrWhiteSpace(filingTypeCode)
            ? null
            : filingTypeCode.Trim();

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var query = dbContext.WorkflowDefinitions.AsNoTracking()
            .Where(definition => definition.ModuleType == normalizedModule
                && definition.IsActive
                && !definition.IsDeleted);

        if (normalizedFilingType is not null)
        {
            query = query.Where(definition => definition.FilingTypeCode == normalizedFilingType);
        }

        // Sorting a bool descending puts IsDefault true first; ties then go alphabetically by
        // name, and the first row or null is returned.
        return await query
            .OrderByDescending(definition => definition.IsDefault)
            .ThenBy(definition => definition.Name)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Loads only items whose module is "LIC", tracked so the status assignment is saved. The
    /// status is saved before the reminder engine is called, so a reminder failure returns a
    /// failure while the new status stays stored.
    /// </summary>
    public async Task<Result> SetStatusAsync(
        Guid id,
        WorkItemStatus status,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var workItem = await dbContext.WorkItems
            .FirstOrDefaultAsync(item => item.Id == id && item.ModuleType == "LIC", cancellationToken);

        if (workItem is null)
        {
            return Result.Failure(new Error(
                "work_item_not_found",
                "Policy was not found.",
                ErrorType.NotFound));
        }

        workItem.Status = status;
        await dbContext.SaveChangesAsync(cancellationToken);

        // Active items get their pending instance refreshed from the current start date. Every
        // other status cancels the pending instances.
        if (status == WorkItemStatus.Active)
        {
            var refreshResult = await _reminderEngine.RefreshPendingInstanceAsync(
                workItem.Id,
                workItem.StartDate,
                cancellationToken);

            if (refreshResult.IsFailure)
            {
                return Result.Failure(refreshResult.Error);
            }
        }
        else
        {
            var cancelResult = await _reminderEngine.CancelPendingInstancesAsync(workItem.Id, cancellationToken);
            if (cancelResult.IsFailure)
            {
                return Result.Failure(cancelResult.Error);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Completes the current pending occurrence through the reminder engine. It can then move the
    /// item's start date to the next due date and refresh reminders for it.
    /// </summary>
    public async Task<Result> MarkOccurrenceCompletedAsync(
        Guid workItemId,
        string? completionReason = null,
        bool advanceToNextDueDate = true,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Loaded tracked with its recurrence rule, so the later StartDate change is written by
        // SaveChangesAsync.
        var workItem = await dbContext.WorkItems
            .Include(item => item.RecurrenceRule)
            .FirstOrDefaultAsync(item => item.Id == workItemId, cancellationToken);

        if (workItem is null)
        {
            return Result.Failure(new Error(
                "work_item_not_found",
                "Work item was not found.",
                ErrorType.NotFound));
        }

        // Completion needs at least one pending workflow instance; without one, a validation error
        // is returned whose text depends on the module.
        var hasPending = await dbContext.WorkflowInstances.AnyAsync(
            instance => instance.WorkItemId == workItemId
                && instance.Status == WorkflowInstanceStatus.Pending,
            cancellationToken);

        if (!hasPending)
        {
            var message = ModuleWorkItemCopy.IsCa(workItem.ModuleType)
                ? "No pending period is open to mark as documents submitted."
                : $"No pending due date is open to mark as {ModuleWorkItemCopy.CompletionAction(workItem.ModuleType).ToLowerInvariant()}.";
            return Result.Failure(new Error(
                "occurrence_not_pending",
                message,
                ErrorType.Validation));
        }

        var completeResult = await _reminderEngine.CompletePendingInstanceAsync(
            workItemId,
            completionReason,
            cancellationToken);

        if (completeResult.IsFailure)
        {
            // The engine's failure result is returned unchanged, and the start date is not
            // advanced.
            return completeResult;
        }

        // With advancing turned off or no recurrence rule, the completed occurrence is the whole
        // outcome.
        if (!advanceToNextDueDate || workItem.RecurrenceRule is null)
        {
            return Result.Success();
        }

        // The next due date is computed from the stored start date. Instances not cancelled are
        // counted so the engine can decide whether the rule allows another occurrence.
        var nextDue = _reminderEngine.AdvanceDueDate(workItem.StartDate, workItem.RecurrenceRule);
        var existingInstanceCount = await dbContext.WorkflowInstances.CountAsync(
            instance => instance.WorkItemId == workItemId
                && instance.Status != WorkflowInstanceStatus.Cancelled,
            cancellationToken);
        if (!_reminderEngine.CanScheduleOccurrence(
                nextDue,
                workItem.RecurrenceRule,
                existingInstanceCount))
        {
            // If the engine refuses to schedule, the call still succeeds and the start date stays
            // where it was.
            return Result.Success();
        }

        workItem.StartDate = nextDue;
        await dbContext.SaveChangesAsync(cancellationToken);

        // The date is already saved; reminders are refreshed for the new date only when the item
        // is active.
        if (workItem.Status != WorkItemStatus.Active)
        {
            return Result.Success();
        }

        var refreshResult = await _reminderEngine.RefreshPendingInstanceAsync(
            workItem.Id,
            nextDue,
            cancellationToken);

        return refreshResult.IsFailure
            ? Result.Failure(refreshResult.Error)
            : Result.Success();
    }

    /// <summary>
    /// Creates or updates a work item keyed by module, reference number and filing type; the module
    /// defaults to "LIC". Validation runs in order: filing type, reference number, customer and
    /// then workflow definition, each returning a failure before anything is written.
    /// </summary>
    public async Task<Result<WorkItem>> UpsertLicAsync(
        UpsertLicWorkItemRequest request,
        CancellationToken cancellationToken = default)
    {
        var referenceNumber = request.ReferenceNumber?.Trim() ?? string.Empty;
        var moduleType = string.IsNullOrWhiteSpace(request.ModuleType)
            ? "LIC"
            : request.ModuleType.Trim();

        var title = request.Title?.Trim() ?? string.Empty;
        // For modules that are not CA this always yields null, so a supplied filing type is
        // dropped for them.
        var filingTypeCode = NormalizeWorkItemFilingType(moduleType, request.FilingTypeCode, title);
        if (ModuleWorkItemCopy.IsCa(moduleType) && string.IsNullOrWhiteSpace(filingTypeCode))
        {
            return Result.Failure<WorkItem>(new Error(
                "validation_error",
                "Filing type is required.",
                ErrorType.Validation));
        }

        // A CA filing type must exist in the catalog and be active; the catalog's own code then
        // replaces the normalized input.
        if (ModuleWorkItemCopy.IsCa(moduleType) && filingTypeCode is not null)
        {
            var filingType = await _filingTypeCatalog.GetByCodeAsync(moduleType, filingTypeCode, cancellationToken);
            if (filingType is null || !filingType.IsActive)
            {
                return Result.Failure<WorkItem>(new Error(
                    "validation_error",
                    $"Filing type '{filingTypeCode}' is not available.",
                    ErrorType.Validation));
            }

            filingTypeCode = filingType.Code;
        }

        if (referenceNumber.Length == 0)
        {
            return Result.Failure<WorkItem>(new Error(
                "validation_error",
                "Reference number is required.",
                ErrorType.Validation));
        }

        // An empty title falls back to the filing type code, or else to module and reference; for
        // example module "LIC" with reference "12345" gives "LIC 12345".
        if (title.Length == 0)
        {
            title = filingTypeCode ?? $"{moduleType} {referenceNumber}";
        }

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The customer id must exist before any item is created or reassigned.
        var customerExists = await dbContext.Customers.AnyAsync(
            customer => customer.Id == request.CustomerId,
            cancellationToken);

        if (!customerExists)
        {
            return Result.Failure<WorkItem>(new Error(
                "customer_not_found",
                "Customer was not found.",
                ErrorType.NotFound));
        }

        // Tracked and loaded with its recurrence rule so the update branch can edit both and save
        // them in one call.
        var existing = await dbContext.WorkItems
            .Include(workItem => workItem.RecurrenceRule)
            .FirstOrDefaultAsync(
                workItem => workItem.ModuleType == moduleType
                    && workItem.ReferenceNumber == referenceNumber
                    && workItem.FilingTypeCode == filingTypeCode,
                cancellationToken);

        // The existing item's workflow id is passed in so an update keeps its current workflow
        // unless one is given explicitly.
        var workflowResult = await ResolveWorkflowDefinitionIdAsync(
            dbContext,
            request.WorkflowDefinitionId,
            existing?.WorkflowDefinitionId,
            moduleType,
            filingTypeCode,
            cancellationToken);
        if (workflowResult.IsFailure)
        {
            return Result.Failure<WorkItem>(workflowResult.Error);
        }

        var workflowDefinitionId = workflowResult.Value;

        // Blank frequency or status means "not supplied". The mapped frequency pair is always
        // computed: a new rule always uses it, but an existing rule is overwritten only when a
        // frequency was supplied.
        var hasPaymentFrequencyUpdate = !string.IsNullOrWhiteSpace(request.PaymentFrequency);
        var hasPolicyStatusUpdate = !string.IsNullOrWhiteSpace(request.PolicyStatus);
        var (frequency, interval) = PaymentFrequencyMapper.Map(request.PaymentFrequency);

        if (existing is null)
        {
            // A new item without a policy status defaults to the label "Active", and its Status
            // enum is derived from the same label.
            var metadata = new WorkItemMetadata
            {
                PolicyStartDate = request.PolicyStartDate,
                PolicyStatus = hasPolicyStatusUpdate
                    ? WorkItemStatusLabelMapper.NormalizeLabel(request.PolicyStatus!)
                    : "Active",
                PaymentFrequency = hasPaymentFrequencyUpdate
                    ? request.PaymentFrequency!.Trim()
                    : null,
                AgentReference = string.IsNullOrWhiteSpace(request.AgentReference)
                    ? null
                    : request.AgentReference.Trim()
            };

            existing = new WorkItem
            {
                Id = Guid.NewGuid(),
                CustomerId = request.CustomerId,
                ModuleType = moduleType,
                FilingTypeCode = filingTypeCode,
                Title = title,
                ReferenceNumber = referenceNumber,
                Amount = request.Amount,
                StartDate = request.NextDueDate,
                WhatsAppGroupId = string.IsNullOrWhiteSpace(request.WhatsAppGroupId)
                    ? null
                    : request.WhatsAppGroupId.Trim(),
                WorkflowDefinitionId = workflowDefinitionId,
                Status = WorkItemStatusLabelMapper.ToWorkItemStatus(
                    hasPolicyStatusUpdate ? request.PolicyStatus! : "Active"),
                Metadata = metadata.ToJson(),
                RecurrenceRule = new RecurrenceRule
                {
                    Id = Guid.NewGuid(),
                    Frequency = frequency,
                    Interval = interval,
                    DayOfMonth = request.DayOfMonth,
                    EndDate = request.EndDate,
                    IsActive = true
                }
            };

            dbContext.WorkItems.Add(existing);
        }
        else
        {
            // Metadata is updated field by field. A null PolicyStartDate keeps the old value, and
            // so does a blank status or frequency. For AgentReference, null keeps the old value,
            // blank or whitespace clears it, and anything else is trimmed.
            var metadata = WorkItemMetadata.FromJson(existing.Metadata);
            if (request.PolicyStartDate is not null)
            {
                metadata.PolicyStartDate = request.PolicyStartDate;
            }
            if (hasPolicyStatusUpdate)
            {
                metadata.PolicyStatus = WorkItemStatusLabelMapper.NormalizeLabel(request.PolicyStatus!);
                existing.Status = WorkItemStatusLabelMapper.ToWorkItemStatus(request.PolicyStatus!);
            }
            if (hasPaymentFrequencyUpdate)
            {
                metadata.PaymentFrequency = request.PaymentFrequency!.Trim();
            }
            if (request.AgentReference is not null)
            {
                metadata.AgentReference = string.IsNullOrWhiteSpace(request.AgentReference)
                    ? null
                    : request.AgentReference.Trim();
            }

            // Customer, filing type, title, start date and workflow are always overwritten. A null
            // Amount keeps the old amount, and a blank WhatsApp group keeps the old group, so this
            // path cannot clear it.
            existing.CustomerId = request.CustomerId;
            existing.FilingTypeCode = filingTypeCode;
            existing.Title = title;
            existing.Amount = request.Amount ?? existing.Amount;
            existing.StartDate = request.NextDueDate;
            existing.WhatsAppGroupId = string.IsNullOrWhiteSpace(request.WhatsAppGroupId)
                ? existing.WhatsAppGroupId
                : request.WhatsAppGroupId.Trim();
            existing.WorkflowDefinitionId = workflowDefinitionId;
            existing.Metadata = metadata.ToJson();

            // An item stored without a rule gets one, linked through WorkItemId. An existing rule
            // keeps its end date and day of month when the request leaves them null, and is always
            // reactivated.
            if (existing.RecurrenceRule is null)
            {
                existing.RecurrenceRule = new RecurrenceRule
                {
                    Id = Guid.NewGuid(),
                    WorkItemId = existing.Id,
                    Frequency = frequency,
                    Interval = interval,
                    DayOfMonth = request.DayOfMonth,
                    EndDate = request.EndDate,
                    IsActive = true
                };
            }
            else
            {
                if (hasPaymentFrequencyUpdate)
                {
                    existing.RecurrenceRule.Frequency = frequency;
                    existing.RecurrenceRule.Interval = interval;
                }

                existing.RecurrenceRule.EndDate = request.EndDate ?? existing.RecurrenceRule.EndDate;
                existing.RecurrenceRule.DayOfMonth = request.DayOfMonth ?? existing.RecurrenceRule.DayOfMonth;
                existing.RecurrenceRule.IsActive = true;
            }
        }

        // One save writes the item, its metadata and its rule together; reminder work happens only
        // after it.
        await dbContext.SaveChangesAsync(cancellationToken);

        // The item is already saved at this point, so a reminder failure returns a failure while
        // the saved changes remain.
        if (existing.Status == WorkItemStatus.Active)
        {
            var refreshResult = await _reminderEngine.RefreshPendingInstanceAsync(
                existing.Id,
                existing.StartDate,
                cancellationToken);

            if (refreshResult.IsFailure)
            {
                return Result.Failure<WorkItem>(refreshResult.Error);
            }

            // The first step is triggered only for active items; for an inactive item the request
            // flag is ignored and pending instances are cancelled instead.
            if (request.TriggerFirstStepImmediately)
            {
                var triggerResult = await _reminderEngine.TriggerFirstStepImmediatelyAsync(
                    existing.Id,
                    cancellationToken);

                if (triggerResult.IsFailure)
                {
                    return Result.Failure<WorkItem>(triggerResult.Error);
                }
            }
        }
        else
        {
            var cancelResult = await _reminderEngine.CancelPendingInstancesAsync(existing.Id, cancellationToken);
            if (cancelResult.IsFailure)
            {
                return Result.Failure<WorkItem>(cancelResult.Error);
            }
        }

        return Result.Success(existing);
    }

    /// <summary>
    /// Chooses the workflow id in order of precedence. An explicit id wins if that definition is
    /// active and not deleted, whatever its module. Next comes the existing item's id, taken
    /// without a check. Last is the default definition for the module and filing type.
    /// </summary>
    private static async Task<Result<Guid>> ResolveWorkflowDefinitionIdAsync(
        DesktopDbContext dbContext,
        Guid? explicitWorkflowId,
        Guid? existingWorkflowId,
        string moduleType,
        string? filingTypeCode,
        CancellationToken cancellationToken)
    {
        if (explicitWorkflowId is { } workflowId)
        {
            var exists = await dbContext.WorkflowDefinitions.AnyAsync(
                definition => definition.Id == workflowId
                    && definition.IsActive
                    && !definition.IsDeleted,
                cancellationToken);

            return exists
                ? Result.Success(workflowId)
                : Result.Failure<Guid>(new Error(
                    "workflow_definition_not_found",
                    "Workflow definition was not found.",
                    ErrorType.NotFound));
        }

        if (existingWorkflowId is { } existingId)
        {
            return Result.Success(existingId);
        }

        var defaultQuery = dbContext.WorkflowDefinitions
            .Where(definition => definition.ModuleType == moduleType
                && definition.IsActive
                && !definition.IsDeleted);

        if (!string.IsNullOrWhiteSpace(filingTypeCode))
        {
            defaultQuery = defaultQuery.Where(
                definition => definition.FilingTypeCode == filingTypeCode);
        }

        // Same ordering as FindDefaultWorkflowAsync: flagged defaults first, then by name.
        var defaultDefinition = await defaultQuery
            .OrderByDescending(definition => definition.IsDefault)
            .ThenBy(definition => definition.Name)
            .FirstOrDefaultAsync(cancellationToken);

        // The message names the module and, when present, the filing type; with module "LIC" and
        // no filing type it reads "Default LIC reminder profile is not available. Sync catalog
        // first."
        return defaultDefinition is null
            ? Result.Failure<Guid>(new Error(
                "workflow_definition_not_found",
                $"Default {(string.IsNullOrWhiteSpace(filingTypeCode) ? moduleType : $"{moduleType} {filingTypeCode}")} reminder profile is not available. Sync catalog first.",
                ErrorType.NotFound))
            : Result.Success(defaultDefinition.Id);
    }

    /// <summary>
    /// Modules that are not CA always get null. For CA, a supplied code is trimmed and upper-cased,
    /// so " abc " becomes "ABC"; otherwise it is inferred from the title, and a null result makes
    /// UpsertLicAsync reject the request.
    /// </summary>
    private static string? NormalizeWorkItemFilingType(
        string moduleType,
        string? filingTypeCode,
        string title)
    {
        if (!ModuleWorkItemCopy.IsCa(moduleType))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(filingTypeCode))
        {
            return filingTypeCode.Trim().ToUpperInvariant();
        }

        return FilingTypeCodes.InferFromTitle(title);
    }

    /// <summary>
    /// Returns an untracked, not-yet-executed query so SearchAsync can page it and CountAsync can
    /// count it. Customer and workflow definition are included because MapListItem reads both.
    /// </summary>
    private static IQueryable<WorkItem> ApplySearchFilters(
        DesktopDbContext dbContext,
        string? query,
        WorkItemStatus? status,
        string moduleType)
    {
        var workItems = dbContext.WorkItems.AsNoTracking()
            .Include(workItem => workItem.Customer)
            .Include(workItem => workItem.WorkflowDefinition)
            .Where(workItem => workItem.ModuleType == moduleType);

        if (status is not null)
        {
            workItems = workItems.Where(workItem => workItem.Status == status.Value);
        }

        // A blank query adds no text filter. Otherwise the trimmed text must appear within the
        // reference, the title, the customer's name or the customer's mobile number.
        var normalizedQuery = query?.Trim() ?? string.Empty;
        if (normalizedQuery.Length > 0)
        {
            workItems = workItems.Where(workItem =>
                workItem.ReferenceNumber.Contains(normalizedQuery)
                || workItem.Title.Contains(normalizedQuery)
                || workItem.Customer.DisplayName.Contains(normalizedQuery)
                || workItem.Customer.MobileNumber.Contains(normalizedQuery));
        }

        return workItems;
    }

    /// <summary>
    /// NextDueDate is the item's StartDate, and the policy status label from metadata is normalized
    /// before display.
    /// </summary>
    private static LicWorkItemListItem MapListItem(WorkItem workItem, int attachmentCount = 0)
    {
        var metadata = WorkItemMetadata.FromJson(workItem.Metadata);

        return new LicWorkItemListItem
        {
            Id = workItem.Id,
            ReferenceNumber = workItem.ReferenceNumber,
            Title = workItem.Title,
            FilingTypeCode = workItem.FilingTypeCode,
            CustomerName = workItem.Customer.DisplayName,
            CustomerMobile = workItem.Customer.MobileNumber,
            Amount = workItem.Amount,
            NextDueDate = workItem.StartDate,
            Status = workItem.Status,
            PaymentFrequency = metadata.PaymentFrequency,
            PolicyStatus = WorkItemStatusLabelMapper.NormalizeLabel(metadata.PolicyStatus),
            WorkflowName = workItem.WorkflowDefinition.Name,
            AttachmentCount = attachmentCount
        };
    }

    /// <summary>
    /// Recurrence fields and EndDate are null when the item has no recurrence rule; the remaining
    /// policy fields come from the parsed metadata.
    /// </summary>
    private static LicWorkItemDetail MapDetail(WorkItem workItem)
    {
        var metadata = WorkItemMetadata.FromJson(workItem.Metadata);

        return new LicWorkItemDetail
        {
            Id = workItem.Id,
            ModuleType = workItem.ModuleType,
            FilingTypeCode = workItem.FilingTypeCode,
            CustomerId = workItem.CustomerId,
            CustomerName = workItem.Customer.DisplayName,
            CustomerMobile = workItem.Customer.MobileNumber,
            ReferenceNumber = workItem.ReferenceNumber,
            Title = workItem.Title,
            Amount = workItem.Amount,
            NextDueDate = workItem.StartDate,
            EndDate = workItem.RecurrenceRule?.EndDate,
            PaymentFrequency = metadata.PaymentFrequency,
            PolicyStatus = WorkItemStatusLabelMapper.NormalizeLabel(metadata.PolicyStatus),
            PolicyStartDate = metadata.PolicyStartDate,
            AgentReference = metadata.AgentReference,
            WorkflowDefinitionId = workItem.WorkflowDefinitionId,
            WorkflowName = workItem.WorkflowDefinition.Name,
            Status = workItem.Status,
            RecurrenceFrequency = workItem.RecurrenceRule?.Frequency,
            RecurrenceInterval = workItem.RecurrenceRule?.Interval,
            DayOfMonth = workItem.RecurrenceRule?.DayOfMonth,
            WhatsAppGroupId = workItem.WhatsAppGroupId
        };
    }
}
