/*
 * Pushes locally stored catalog records to the platform API and writes the platform's ids and
 * versions back into the local database: either a workflow definition with its steps and
 * templates, or a cached filing type. Each method opens its own DbContext, loads the record and
 * picks create or update by whether a platform id is already stored. It then checks that the
 * returned id parses as a Guid and saves. For workflows, templates are uploaded first so each step
 * can refer to its template's platform id. Any failure returns before SaveChangesAsync, so no
 * local change from that call is saved.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Shared.Contracts.Requests.FilingType;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Requests.ReminderProfile;
using SELSAREN.Shared.Contracts.Requests.Template;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Catalog;

public sealed class CatalogUploadService(
    IDbContextFactory<DesktopDbContext> dbContextFactory,
    PlatformApiClient apiClient) : ICatalogUploadService
{
    public async Task<Result> UploadWorkflowAsync(Guid workflowDefinitionId, CancellationToken cancellationToken = default)
    {
        // The context lives only for this call, so tracked edits made below reach the database
        // only through the single SaveChangesAsync at the end.
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Steps and their templates are eagerly loaded because both the template loop and the step
        // mapping read them, and the sync fields set on them must be tracked for saving.
        var workflow = await dbContext.WorkflowDefinitions
            .Include(x => x.Steps)
            .ThenInclude(step => step.Template)
            .FirstOrDefaultAsync(x => x.Id == workflowDefinitionId, cancellationToken);

        if (workflow is null)
        {
            return Result.Failure(new Error("workflow_definition_not_found", "Workflow was not found.", ErrorType.NotFound));
        }

        var templateIdMap = new Dictionary<Guid, Guid>();
        // DistinctBy means a template shared by several steps is sent once; for example, steps 1
        // and 3 both using template T cause one PUT, not two.
        foreach (var template in workflow.Steps
            .Where(step => step.Template is not null)
            .Select(step => step.Template!)
            .DistinctBy(template => template.Id))
        {
            // Id is null while the template has no platform id yet. A blank Code is replaced with
            // "desktop." plus the local Id in N format (32 hex digits, no hyphens). A blank Name
            // falls back to the stored Code.
            var templateRequest = new UpsertTemplateRequest
            {
                Id = template.SourcePlatformId?.ToString(),
                Code = string.IsNullOrWhiteSpace(template.Code) ? $"desktop.{template.Id:N}" : template.Code,
                Language = template.Language,
                Title = string.IsNullOrWhiteSpace(template.Name) ? template.Code : template.Name,
                Content = template.Content,
                MetaTemplateName = template.MetaTemplateName,
                MetaCategory = template.MetaCategory,
                WhatsAppApprovalStatus = template.WhatsAppApprovalStatus,
                MetaRejectionReason = template.MetaRejectionReason,
                LastSubmittedUtc = template.LastSubmittedUtc?.UtcDateTime,
                MetaLanguage = template.MetaLanguage,
                MetaParameterNames = template.MetaParameterNames,
                Channels = [template.Channel]
            };

            // Templates always go through PUT on one endpoint, whether or not they were synced
            // before, unlike the workflow below, which chooses PUT or POST.
            var templateResult = await apiClient.PutAsync<UpsertTemplateRequest, TemplateDto>(
                "/api/v1/templates",
                templateRequest,
                cancellationToken);

            if (templateResult.IsFailure)
            {
                return Result.Failure(templateResult.Error);
            }

            // The DTO carries the id as a string; an unparseable one ends the upload, and sync
            // fields already set on earlier templates are never saved.
            if (!Guid.TryParse(templateResult.Value.Id, out var remoteTemplateId))
            {
                return Result.Failure(new Error("validation_error", "Platform returned an invalid template id.", ErrorType.Validation));
            }

            template.SourcePlatformId = remoteTemplateId;
            // Template SourceVersion is derived from the workflow's version before upload, plus
            // one; a workflow at version 4 gives its templates SourceVersion 5.
            template.SourceVersion = workflow.Version + 1;
            template.LastSyncedUtc = DateTimeOffset.UtcNow;
            template.IsLocallyModified = false;
            // Maps local template id to platform id so the step requests below can point at the
            // template that was just uploaded.
            templateIdMap[template.Id] = remoteTemplateId;
        }

        // Steps are sent in Sequence order. TemplateId prefers the id returned during this call,
        // then the template's stored platform id, and is null when the step has no template.
        var steps = workflow.Steps
            .OrderBy(step => step.Sequence)
            .Select(step => new UpsertReminderStepRequest
            {
                Id = step.SourcePlatformId?.ToString(),
                Sequence = step.Sequence,
                OffsetDays = step.OffsetDays,
                ActionType = step.ActionType,
                TemplateId = step.TemplateId.HasValue && templateIdMap.TryGetValue(step.TemplateId.Value, out var mappedTemplateId)
                    ? mappedTemplateId.ToString()
                    : step.Template?.SourcePlatformId?.ToString(),
                StopIfCompleted = step.StopIfCompleted,
                Name = step.Name,
                Description = step.Description
            })
            .ToList();

        Result<ReminderProfileDto> result;
        // A stored platform id means update via PUT to that profile's URL; otherwise the same
        // request body is POSTed to create the profile.
        if (workflow.SourcePlatformId.HasValue)
        {
            result = await apiClient.PutAsync<UpdateReminderProfileRequest, ReminderProfileDto>(
                $"/api/v1/reminder-profiles/{workflow.SourcePlatformId.Value}",
                new UpdateReminderProfileRequest
                {
                    Name = workflow.Name,
                    Description = workflow.Description,
                    IsDefault = workflow.IsDefault,
                    IsActive = workflow.IsActive,
                    FilingTypeCode = workflow.FilingTypeCode,
                    Steps = steps
                },
                cancellationToken);
        }
        else
        {
            result = await apiClient.PostAsync<UpdateReminderProfileRequest, ReminderProfileDto>(
                "/api/v1/reminder-profiles",
                new UpdateReminderProfileRequest
                {
                    Name = workflow.Name,
                    Description = workflow.Description,
                    IsDefault = workflow.IsDefault,
                    IsActive = workflow.IsActive,
                    FilingTypeCode = workflow.FilingTypeCode,
                    Steps = steps
                },
                cancellationToken);
        }

        if (result.IsFailure)
        {
            return Result.Failure(result.Error);
        }

        if (!Guid.TryParse(result.Value.Id, out var remoteWorkflowId))
        {
            return Result.Failure(new Error("validation_error", "Platform returned an invalid reminder profile id.", ErrorType.Validation));
        }

        // Both Version and SourceVersion take the platform's returned version, so the local copy
        // matches what the server now holds.
        workflow.SourcePlatformId = remoteWorkflowId;
        workflow.SourceVersion = result.Value.Version;
        workflow.Version = result.Value.Version;
        workflow.LastSyncedUtc = DateTimeOffset.UtcNow;
        workflow.IsLocallyModified = false;

        // Returned steps are matched to local steps by Sequence, not by id. Returned steps with no
        // local match are skipped. If several local steps share a Sequence, only the first is
        // updated.
        foreach (var stepDto in result.Value.Steps.OrderBy(step => step.Sequence))
        {
            var local = workflow.Steps.FirstOrDefault(step => step.Sequence == stepDto.Sequence);
            if (local is null)
            {
                continue;
            }

            // When the returned step id does not parse, the step keeps its previous platform id
            // but is still marked as synced below.
            if (Guid.TryParse(stepDto.Id, out var remoteStepId))
            {
                local.SourcePlatformId = remoteStepId;
            }

            local.SourceVersion = result.Value.Version;
            local.LastSyncedUtc = DateTimeOffset.UtcNow;
            local.IsLocallyModified = false;
        }

        // One save commits the template, workflow and step updates together.
        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result> UploadFilingTypeAsync(Guid filingTypeCacheId, CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var entry = await dbContext.FilingTypeCache
            .FirstOrDefaultAsync(item => item.Id == filingTypeCacheId, cancellationToken);

        if (entry is null)
        {
            return Result.Failure(new Error("filing_type_not_found", "Filing type was not found.", ErrorType.NotFound));
        }

        // Both requests are built up front and only one is sent; the update request carries no
        // Code, so the code can only be set at creation.
        var updateRequest = new UpdateFilingTypeRequest
        {
            Name = entry.Name,
            Description = entry.Description,
            SortOrder = entry.SortOrder,
            IsActive = entry.IsActive,
            DefaultPaymentFrequency = entry.DefaultPaymentFrequency,
            DefaultMonth = entry.DefaultMonth,
            DefaultDayOfMonth = entry.DefaultDayOfMonth
        };

        var createRequest = new CreateFilingTypeRequest
        {
            Code = entry.Code,
            Name = entry.Name,
            Description = entry.Description,
            SortOrder = entry.SortOrder,
            IsActive = entry.IsActive,
            DefaultPaymentFrequency = entry.DefaultPaymentFrequency,
            DefaultMonth = entry.DefaultMonth,
            DefaultDayOfMonth = entry.DefaultDayOfMonth
        };

        // For filing types, Guid.Empty rather than null marks an entry never uploaded. The
        // interpolated Guid appears in the URL in its default hyphenated form.
        var result = entry.SourcePlatformId != Guid.Empty
            ? await apiClient.PutAsync<UpdateFilingTypeRequest, FilingTypeDto>(
                $"/api/v1/filing-types/{entry.SourcePlatformId}",
                updateRequest,
                cancellationToken)
            : await apiClient.PostAsync<CreateFilingTypeRequest, FilingTypeDto>(
                "/api/v1/filing-types",
                createRequest,
                cancellationToken);

        if (result.IsFailure)
        {
            return Result.Failure(result.Error);
        }

        if (!Guid.TryParse(result.Value.Id, out var remoteFilingTypeId))
        {
            return Result.Failure(new Error("validation_error", "Platform returned an invalid filing type id.", ErrorType.Validation));
        }

        // Id and version come from the platform response, so a newly created entry gets its id
        // here and the next upload takes the PUT branch.
        entry.SourcePlatformId = remoteFilingTypeId;
        entry.SourceVersion = result.Value.Version;
        entry.LastSyncedUtc = DateTimeOffset.UtcNow;
        entry.IsLocallyModified = false;

        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }
}
