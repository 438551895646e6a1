/*
 * Reads and edits workflow definitions, their ordered steps and each step's message template in
 * the local desktop database, flagging every edited row as locally modified. Each public method
 * opens its own short-lived DbContext from the factory, runs one query or one change set, and
 * disposes it before returning, so no tracked entity is shared between calls. Reads use
 * no-tracking queries and fold the definition, step and template flags into one IsLocallyModified
 * value. Validation and not-found cases come back as failed Result values, and upload is handed
 * straight to the catalog upload service.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Workflows;

public sealed class WorkflowCatalogService : IWorkflowCatalogService
{
    /// <summary>
    /// Source of a fresh context for every call; the service keeps no context or entity state of
    /// its own.
    /// </summary>
    private readonly IDbContextFactory<DesktopDbContext> dbContextFactory;
    /// <summary>
    /// Used only by UploadToPlatformAsync.
    /// </summary>
    private readonly ICatalogUploadService catalogUploadService;

    public WorkflowCatalogService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        ICatalogUploadService catalogUploadService)
    {
        this.dbContextFactory = dbContextFactory;
        this.catalogUploadService = catalogUploadService;
    }

    /// <summary>
    /// Lists soft-deleted-excluded definitions, default ones first and then by name, optionally
    /// narrowed to one module type.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowDefinitionListItem>> ListAsync(
        string? moduleType = null,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        var query = dbContext.WorkflowDefinitions
            .AsNoTracking()
            .Where(definition => !definition.IsDeleted);

        // A null, empty or whitespace moduleType means no filter; otherwise the trimmed value is
        // matched by equality inside the query.
        if (!string.IsNullOrWhiteSpace(moduleType))
        {
            var normalized = moduleType.Trim();
            query = query.Where(definition => definition.ModuleType == normalized);
        }

        // The projection is translated into the query, so the flag and StepCount are computed
        // without loading steps; the flag is true when the definition, any step, or any step's
        // template is flagged.
        return await query
            .OrderByDescending(definition => definition.IsDefault)
            .ThenBy(definition => definition.Name)
            .Select(definition => new WorkflowDefinitionListItem
            {
                Id = definition.Id,
                Name = definition.Name,
                ModuleType = definition.ModuleType,
                FilingTypeCode = definition.FilingTypeCode,
                Version = definition.Version,
                IsDefault = definition.IsDefault,
                IsActive = definition.IsActive,
                IsLocallyModified = definition.IsLocallyModified
                    || definition.Steps.Any(step => step.IsLocallyModified)
                    || definition.Steps.Any(step => step.Template != null && step.Template.IsLocallyModified),
                LastSyncedUtc = definition.LastSyncedUtc,
                StepCount = definition.Steps.Count,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Looks up by id without the IsDeleted filter that ListAsync and SetActiveAsync apply, and
    /// returns null when no row matches.
    /// </summary>
    public async Task<WorkflowDefinitionDetail?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Steps and their templates are included because the mapping below runs in memory over the
        // loaded collections.
        var definition = await dbContext.WorkflowDefinitions
            .AsNoTracking()
            .Include(entity => entity.Steps)
            .ThenInclude(step => step.Template)
            .FirstOrDefaultAsync(entity => entity.Id == id, cancellationToken);

        if (definition is null)
        {
            return null;
        }

        // Steps are sorted by Sequence; TemplateTitle falls back to the template Code when Name is
        // null, and a step without a template gets null title and content and false template
        // flags.
        return new WorkflowDefinitionDetail
        {
            Id = definition.Id,
            Name = definition.Name,
            ModuleType = definition.ModuleType,
            FilingTypeCode = definition.FilingTypeCode,
            Description = definition.Description,
            Version = definition.Version,
            IsDefault = definition.IsDefault,
            IsActive = definition.IsActive,
            IsLocallyModified = definition.IsLocallyModified
                || definition.Steps.Any(step => step.IsLocallyModified)
                || definition.Steps.Any(step => step.Template?.IsLocallyModified ?? false),
            PreferredSendTime = definition.PreferredSendTime,
            LastSyncedUtc = definition.LastSyncedUtc,
            Steps = definition.Steps
                .OrderBy(step => step.Sequence)
                .Select(step => new WorkflowStepOverrideItem
                {
                    Id = step.Id,
                    Sequence = step.Sequence,
                    Name = step.Name,
                    OffsetDays = step.OffsetDays,
                    IsActive = step.IsActive,
                    ActionType = step.ActionType.ToString(),
                    TemplateId = step.TemplateId,
                    TemplateTitle = step.Template?.Name ?? step.Template?.Code,
                    TemplateContent = step.Template?.Content,
                    IsLocallyModified = step.IsLocallyModified || (step.Template?.IsLocallyModified ?? false),
                    IsTemplateLocallyModified = step.Template?.IsLocallyModified ?? false,
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Loads the step with tracking so the assignments below are written by SaveChangesAsync; the
    /// definition and template are included because their flags and content may change too.
    /// </summary>
    public async Task<Result> UpdateStepOverrideAsync(
        Guid stepId,
        string? name,
        int offsetDays,
        bool isActive,
        string? templateContent = null,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        var step = await dbContext.WorkflowStepDefinitions
            .Include(entity => entity.WorkflowDefinition)
            .Include(entity => entity.Template)
            .FirstOrDefaultAsync(entity => entity.Id == stepId, cancellationToken);

        if (step is null)
        {
            return Result.Failure(new Error(
                "workflow_definition_not_found",
                "Workflow step was not found.",
                ErrorType.NotFound));
        }

        // Whitespace-only names become null, and the 200-character limit is checked after
        // trimming, so 205 characters including 10 surrounding spaces trims to 195 and passes.
        var normalizedName = NormalizeStepName(name);
        if (normalizedName is { Length: > 200 })
        {
            return Result.Failure(new Error(
                "validation_error",
                "Step name must be 200 characters or fewer.",
                ErrorType.Validation));
        }

        // Compared before assignment, with an ordinal name comparison, so a change of letter case
        // alone counts as a change; null against null counts as equal.
        var hasChanges =
            !string.Equals(step.Name, normalizedName, StringComparison.Ordinal)
            || step.OffsetDays != offsetDays
            || step.IsActive != isActive;

        // Values are written whether or not they differ; only the modified flags depend on
        // hasChanges.
        step.Name = normalizedName;
        step.OffsetDays = offsetDays;
        step.IsActive = isActive;

        if (hasChanges)
        {
            step.IsLocallyModified = true;
            step.WorkflowDefinition.IsLocallyModified = true;
        }

        // A null templateContent leaves the template untouched, and content for a step with no
        // template is ignored. Content is trimmed before comparing, so edge whitespace alone never
        // marks it modified, but unlike AddStepAsync an empty or blank value is accepted and
        // stored as empty.
        if (templateContent is not null && step.Template is not null)
        {
            var content = templateContent.Trim();
            if (!string.Equals(step.Template.Content, content, StringComparison.Ordinal))
            {
                step.Template.Content = content;
                step.Template.IsLocallyModified = true;
                step.IsLocallyModified = true;
                step.WorkflowDefinition.IsLocallyModified = true;
            }
        }

        // One save commits the step, template and definition changes together.
        await dbContext.SaveChangesAsync(cancellationToken);

        return Result.Success();
    }

    /// <summary>
    /// Both validations run before a context is opened, so rejected input never reaches the
    /// database.
    /// </summary>
    public async Task<Result<Guid>> AddStepAsync(
        Guid workflowDefinitionId,
        string? name,
        int offsetDays,
        bool isActive,
        CommunicationProvider actionType,
        string templateContent,
        CancellationToken cancellationToken = default)
    {
        // Only the two WhatsApp providers are accepted as step actions.
        var isWhatsAppAction = actionType is CommunicationProvider.WhatsAppDesktop
            or CommunicationProvider.WhatsAppApi;
        if (!isWhatsAppAction)
        {
            return Result.Failure<Guid>(new Error(
                "validation_error",
                "Step action type must be WhatsApp Desktop or WhatsApp Business API.",
                ErrorType.Validation));
        }

        if (string.IsNullOrWhiteSpace(templateContent))
        {
            return Result.Failure<Guid>(new Error(
                "validation_error",
                "Message body is required for a new step.",
                ErrorType.Validation));
        }

        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Loaded with tracking and with Steps, which are needed to pick the next sequence and to
        // attach the new step.
        var workflowDefinition = await dbContext.WorkflowDefinitions
            .Include(item => item.Steps)
            .FirstOrDefaultAsync(item => item.Id == workflowDefinitionId, cancellationToken);
        if (workflowDefinition is null)
        {
            return Result.Failure<Guid>(new Error(
                "workflow_definition_not_found",
                "Workflow was not found.",
                ErrorType.NotFound));
        }

        var templateId = Guid.NewGuid();
        var stepId = Guid.NewGuid();
        // Holds the next sequence rather than the current maximum: an empty workflow starts at 1,
        // and sequences 1, 2 and 5 give 6, so gaps are kept.
        var maxSequence = workflowDefinition.Steps.Count == 0
            ? 1
            : workflowDefinition.Steps.Max(step => step.Sequence) + 1;

        // Every new step gets its own template; its Code embeds the step id in N format (32 hex
        // digits, no hyphens), which makes it unique per step. A blank name gives the template the
        // title "Step 6" for the example above, and only WhatsAppApi templates start in Draft
        // approval status.
        var template = new Template
        {
            Id = templateId,
            ModuleType = workflowDefinition.ModuleType,
            Channel = actionType,
            Language = "en",
            Code = $"desktop.step.{stepId:N}",
            Name = string.IsNullOrWhiteSpace(name)
                ? $"Step {maxSequence}"
                : name.Trim(),
            Content = templateContent.Trim(),
            IsLocallyModified = true,
            LastSyncedUtc = null,
            IsDeleted = false,
            MetaCategory = "UTILITY",
            MetaLanguage = "en",
            WhatsAppApprovalStatus = actionType == CommunicationProvider.WhatsAppApi
                ? WhatsAppApprovalStatus.Draft
                : WhatsAppApprovalStatus.NotApplicable,
        };

        // The step's own Name stays null when blank, even though its template receives the "Step
        // N" fallback title.
        var step = new WorkflowStepDefinition
        {
            Id = stepId,
            WorkflowDefinitionId = workflowDefinition.Id,
            Sequence = maxSequence,
            OffsetDays = offsetDays,
            IsActive = isActive,
            ActionType = actionType,
            TemplateId = templateId,
            StopIfCompleted = true,
            Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            IsLocallyModified = true,
        };

        // The template is added to its set and the step through the tracked Steps collection, so a
        // single save inserts both along with the definition flag.
        dbContext.Templates.Add(template);
        workflowDefinition.Steps.Add(step);
        workflowDefinition.IsLocallyModified = true;

        await dbContext.SaveChangesAsync(cancellationToken);

        return Result.Success(stepId);
    }

    /// <summary>
    /// Delegates directly; no local lookup or validation is done here.
    /// </summary>
    public Task<Result> UploadToPlatformAsync(
        Guid workflowDefinitionId,
        CancellationToken cancellationToken = default) =>
        this.catalogUploadService.UploadWorkflowAsync(workflowDefinitionId, cancellationToken);

    /// <summary>
    /// Soft-deleted definitions are reported as not found.
    /// </summary>
    public async Task<Result> SetActiveAsync(
        Guid workflowDefinitionId,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        var workflowDefinition = await dbContext.WorkflowDefinitions
            .FirstOrDefaultAsync(item => item.Id == workflowDefinitionId && !item.IsDeleted, cancellationToken);

        if (workflowDefinition is null)
        {
            return Result.Failure(new Error(
                "workflow_definition_not_found",
                "Workflow was not found.",
                ErrorType.NotFound));
        }

        // Setting the current value again returns success without marking the definition modified
        // or saving.
        if (workflowDefinition.IsActive == isActive)
        {
            return Result.Success();
        }

        workflowDefinition.IsActive = isActive;
        workflowDefinition.IsLocallyModified = true;
        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// A null preferredSendTime clears the stored time; soft-deleted definitions are reported as
    /// not found.
    /// </summary>
    public async Task<Result> SetPreferredSendTimeAsync(
        Guid workflowDefinitionId,
        TimeOnly? preferredSendTime,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        var workflowDefinition = await dbContext.WorkflowDefinitions
            .FirstOrDefaultAsync(item => item.Id == workflowDefinitionId && !item.IsDeleted, cancellationToken);

        if (workflowDefinition is null)
        {
            return Result.Failure(new Error(
                "workflow_definition_not_found",
                "Workflow was not found.",
                ErrorType.NotFound));
        }

        // Unlike the other edits, this change does not set IsLocallyModified, and it is saved even
        // when the value is unchanged.
        workflowDefinition.PreferredSendTime = preferredSendTime;
        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Module type and name must be non-blank; isDefault is stored as given and no other definition
    /// is changed.
    /// </summary>
    public async Task<Result<Guid>> CreateDefinitionAsync(
        string moduleType,
        string? filingTypeCode,
        string name,
        string? description,
        bool isDefault = true,
        bool isActive = true,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(moduleType))
        {
            return Result.Failure<Guid>(new Error(
                "validation_error",
                "Module type is required.",
                ErrorType.Validation));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<Guid>(new Error(
                "validation_error",
                "Workflow name is required.",
                ErrorType.Validation));
        }

        using var dbContext = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The id is generated here so it can be returned after the save; the new definition starts
        // at Version 1 with no steps.
        var id = Guid.NewGuid();
        dbContext.WorkflowDefinitions.Add(new WorkflowDefinition
        {
            Id = id,
            ModuleType = moduleType.Trim(),
            FilingTypeCode = string.IsNullOrWhiteSpace(filingTypeCode) ? null : filingTypeCode.Trim(),
            Name = name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            Version = 1,
            IsDefault = isDefault,
            IsActive = isActive,
            IsLocallyModified = true,
            IsDeleted = false,
        });
        await dbContext.SaveChangesAsync(cancellationToken);

        return Result.Success(id);
    }

    /// <summary>
    /// Turns null or whitespace-only names into null and trims everything else, so stored names
    /// never carry edge whitespace.
    /// </summary>
    private static string? NormalizeStepName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return name.Trim();
    }
}
