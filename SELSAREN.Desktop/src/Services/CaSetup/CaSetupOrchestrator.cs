/*
 * Drives CA setup: it reads filing types and workflows from their catalogs and joins each filing
 * to its preferred workflow and each step to its WhatsApp template. It writes edits back through
 * the same catalogs and the template repository. Setup completion, the documents root folder and
 * the submitted keywords are kept as string values in the app settings store. A new filing is
 * created either in one call by CreateFilingWithWorkflowAsync, or in stages: BeginNewFilingAsync,
 * then AddNewWorkflowStepAsync per step, then FinalizeNewWorkflowAsync to upload. A failure
 * part-way returns the error without undoing the filing type, workflow or steps already saved.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Shared.Abstractions.Communication;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.CaSetup;

public sealed class CaSetupOrchestrator : ICaSetupOrchestrator
{
    private readonly IFilingTypeCatalog _filingTypeCatalog;
    private readonly IWorkflowCatalogService _workflowCatalog;
    private readonly IWhatsAppTemplateRepositoryService _templateRepository;
    private readonly IAppSettingsStore _settingsStore;

    public CaSetupOrchestrator(
        IFilingTypeCatalog filingTypeCatalog,
        IWorkflowCatalogService workflowCatalog,
        IWhatsAppTemplateRepositoryService templateRepository,
        IAppSettingsStore settingsStore)
    {
        _filingTypeCatalog = filingTypeCatalog;
        _workflowCatalog = workflowCatalog;
        _templateRepository = templateRepository;
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Setup counts as complete when "Ca.SetupCompletedUtc" holds any non-blank value; the
    /// timestamp is never parsed, so an unset key (null) or whitespace gives false.
    /// </summary>
    public async Task<bool> IsSetupCompleteAsync(CancellationToken cancellationToken = default)
    {
        var value = await _settingsStore.GetAsync("Ca.SetupCompletedUtc", cancellationToken);
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Stores the current UTC time in round-trip "O" format; only the value's presence matters to
    /// IsSetupCompleteAsync.
    /// </summary>
    public Task MarkSetupCompleteAsync(CancellationToken cancellationToken = default) =>
        _settingsStore.SetAsync(
            "Ca.SetupCompletedUtc",
            DateTimeOffset.UtcNow.ToString("O"),
            cancellationToken);

    /// <summary>
    /// Both "CA" lists are fetched once and shared by every package. Packages are built one after
    /// another in SortOrder, then Code order, and each one makes one workflow lookup plus one
    /// template lookup per step.
    /// </summary>
    public async Task<IReadOnlyList<CaSetupFilingPackage>> LoadOotbPackagesAsync(CancellationToken cancellationToken = default)
    {
        var filings = await _filingTypeCatalog.ListAllAsync("CA", cancellationToken);
        var workflows = await _workflowCatalog.ListAsync("CA", cancellationToken);

        var packages = new List<CaSetupFilingPackage>();
        foreach (var filing in filings.OrderBy(f => f.SortOrder).ThenBy(f => f.Code))
            packages.Add(await BuildPackageAsync(filing, workflows, cancellationToken));

        return packages;
    }

    /// <summary>
    /// Returns null for an unknown filing id; otherwise the full "CA" workflow list is still loaded
    /// so BuildPackageAsync can pick the workflow.
    /// </summary>
    public async Task<CaSetupFilingPackage?> LoadPackageAsync(Guid filingTypeId, CancellationToken cancellationToken = default)
    {
        var filing = await _filingTypeCatalog.GetByIdAsync(filingTypeId, cancellationToken);
        if (filing is null)
            return null;

        var workflows = await _workflowCatalog.ListAsync("CA", cancellationToken);
        return await BuildPackageAsync(filing, workflows, cancellationToken);
    }

    public async Task<Result> SaveFilingTypeAsync(UpsertFilingTypeLocalRequest request, CancellationToken cancellationToken = default)
    {
        var result = await _filingTypeCatalog.UpsertAsync(request, cancellationToken);
        // The upsert's returned value is dropped; only success or the error is passed on.
        return result.IsFailure ? Result.Failure(result.Error) : Result.Success();
    }

    public Task<Result> SetWorkflowActiveAsync(Guid workflowId, bool isActive, CancellationToken cancellationToken = default) =>
        _workflowCatalog.SetActiveAsync(workflowId, isActive, cancellationToken);

    public Task<Result> SaveStepAsync(
        Guid stepId,
        string name,
        int offsetDays,
        bool isActive,
        string templateContent,
        CancellationToken cancellationToken = default) =>
        _workflowCatalog.UpdateStepOverrideAsync(stepId, name, offsetDays, isActive, templateContent, cancellationToken);

    /// <summary>
    /// Returns early with a success, without saving or resubmitting, when the existing template is
    /// Pending or Approved and its body matches the new one; otherwise it saves the template and
    /// submits it for approval.
    /// </summary>
    public async Task<Result<TemplateSubmitResult>> SubmitStepTemplateAsync(
        Guid? templateId,
        string templateCode,
        string templateName,
        string templateContent,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(templateContent))
        {
            return Result.Failure<TemplateSubmitResult>(
                new Error("validation_error", "Template body is required.", ErrorType.Validation));
        }

        // A null id, a template that is not found, or any status other than Pending or Approved
        // all fall through to the save below.
        if (templateId is { } existingId)
        {
            var existing = await _templateRepository.GetByIdAsync(existingId, cancellationToken);
            if (existing is not null
                && existing.WhatsAppApprovalStatus is WhatsAppApprovalStatus.Pending
                    or WhatsAppApprovalStatus.Approved)
            {
                // The comparison is ordinal and case-sensitive after trimming both sides, so " Hi
                // " matches "Hi" but "hi" does not; a null stored Content never matches because
                // the new body is non-blank here.
                if (string.Equals(existing.Content?.Trim(), templateContent.Trim(), StringComparison.Ordinal))
                {
                    return Result.Success(new TemplateSubmitResult
                    {
                        Outcome = existing.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved
                            ? TemplateSubmitOutcome.ReusedApproved
                            : TemplateSubmitOutcome.AlreadyInReview,
                        Message = existing.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved
                            ? "Template is already approved."
                            : "Template is already submitted for approval.",
                    });
                }
            }
        }

        // A blank code gets a generated one: "ca_setup_" is 9 characters and the "N" GUID adds 32
        // hex digits, and [..24] keeps the first 24, giving "ca_setup_" plus 15 hex digits.
        var code = string.IsNullOrWhiteSpace(templateCode)
            ? $"ca_setup_{Guid.NewGuid():N}"[..24]
            : templateCode.Trim();

        // Passing templateId through lets an existing template be saved under the same id;
        // language, Meta category and channel are fixed here rather than taken from the caller.
        var saveResult = await _templateRepository.SaveAsync(
            new UpsertDesktopTemplateRequest
            {
                Id = templateId,
                Code = code,
                Name = string.IsNullOrWhiteSpace(templateName) ? "CA reminder" : templateName.Trim(),
                Language = "en",
                Content = templateContent.Trim(),
                MetaCategory = "UTILITY",
                Channel = CommunicationProvider.WhatsApp,
            },
            cancellationToken);

        // A successful result with a null value is also turned into a failure, which guards the
        // .Id access below.
        if (saveResult.IsFailure || saveResult.Value is null)
            return Result.Failure<TemplateSubmitResult>(saveResult.Error);

        return await _templateRepository.SubmitForApprovalAsync(saveResult.Value.Id, cancellationToken);
    }

    /// <summary>
    /// Returns the filing type id, not the workflow id. The workflow is uploaded to the platform
    /// only after every step has been added.
    /// </summary>
    public async Task<Result<Guid>> CreateFilingWithWorkflowAsync(
        CreateCaFilingWorkflowRequest request,
        CancellationToken cancellationToken = default)
    {
        // This check runs before any write, so an empty step list leaves the catalogs untouched.
        if (request.Steps.Count == 0)
        {
            return Result.Failure<Guid>(
                new Error("validation_error", "At least one workflow step is required.", ErrorType.Validation));
        }

        // New filings always get SortOrder 100, so in LoadOotbPackagesAsync they sort after any
        // filing with a lower SortOrder and then by Code among themselves.
        var filingResult = await _filingTypeCatalog.UpsertAsync(
            new UpsertFilingTypeLocalRequest
            {
                Code = request.Code,
                Name = request.Name,
                Description = request.Description,
                DefaultPaymentFrequency = request.DefaultPaymentFrequency,
                DefaultMonth = request.DefaultMonth,
                DefaultDayOfMonth = request.DefaultDayOfMonth,
                SortOrder = 100,
                IsActive = request.IsActive,
                UploadToPlatform = true,
            },
            cancellationToken);

        if (filingResult.IsFailure)
            return Result.Failure<Guid>(filingResult.Error);

        var workflowResult = await _workflowCatalog.CreateDefinitionAsync(
            "CA",
            request.Code.Trim().ToUpperInvariant(),
            request.WorkflowName,
            request.WorkflowDescription,
            isDefault: true,
            request.WorkflowIsActive,
            cancellationToken);

        if (workflowResult.IsFailure)
            return Result.Failure<Guid>(workflowResult.Error);

        var workflowId = workflowResult.Value;

        // Steps are added in list order and the loop stops at the first failure, leaving earlier
        // steps and the un-uploaded workflow in place.
        foreach (var step in request.Steps)
        {
            var addStep = await _workflowCatalog.AddStepAsync(
                workflowId,
                step.Name,
                step.OffsetDays,
                step.IsActive,
                CommunicationProvider.WhatsAppApi,
                step.TemplateContent,
                cancellationToken);

            if (addStep.IsFailure)
                return Result.Failure<Guid>(addStep.Error);
        }

        var upload = await _workflowCatalog.UploadToPlatformAsync(workflowId, cancellationToken);
        if (upload.IsFailure)
            return Result.Failure<Guid>(upload.Error);

        return Result.Success(filingResult.Value);
    }

    /// <summary>
    /// Performs the same filing upsert and default-workflow creation as
    /// CreateFilingWithWorkflowAsync, but without the step-count check, steps or upload. It returns
    /// both ids so the caller can add steps and then call FinalizeNewWorkflowAsync.
    /// </summary>
    public async Task<Result<(Guid FilingTypeId, Guid WorkflowId)>> BeginNewFilingAsync(
        CreateCaFilingWorkflowRequest request,
        CancellationToken cancellationToken = default)
    {
        var filingResult = await _filingTypeCatalog.UpsertAsync(
            new UpsertFilingTypeLocalRequest
            {
                Code = request.Code,
                Name = request.Name,
                Description = request.Description,
                DefaultPaymentFrequency = request.DefaultPaymentFrequency,
                DefaultMonth = request.DefaultMonth,
                DefaultDayOfMonth = request.DefaultDayOfMonth,
                SortOrder = 100,
                IsActive = request.IsActive,
                UploadToPlatform = true,
            },
            cancellationToken);

        if (filingResult.IsFailure)
            return Result.Failure<(Guid, Guid)>(filingResult.Error);

        var workflowResult = await _workflowCatalog.CreateDefinitionAsync(
            "CA",
            request.Code.Trim().ToUpperInvariant(),
            request.WorkflowName,
            request.WorkflowDescription,
            isDefault: true,
            request.WorkflowIsActive,
            cancellationToken);

        if (workflowResult.IsFailure)
            return Result.Failure<(Guid, Guid)>(workflowResult.Error);

        return Result.Success((filingResult.Value, workflowResult.Value));
    }

    /// <summary>
    /// Adds the step, then re-reads the workflow to find the step by the id AddStepAsync returned.
    /// The Guid returned is that step's TemplateId, not the step id.
    /// </summary>
    public async Task<Result<Guid>> AddNewWorkflowStepAsync(
        Guid workflowId,
        CaSetupNewStepDraft step,
        CancellationToken cancellationToken = default)
    {
        var addStep = await _workflowCatalog.AddStepAsync(
            workflowId,
            step.Name,
            step.OffsetDays,
            step.IsActive,
            CommunicationProvider.WhatsAppApi,
            step.TemplateContent,
            cancellationToken);

        if (addStep.IsFailure)
            return Result.Failure<Guid>(addStep.Error);

        var detail = await _workflowCatalog.GetByIdAsync(workflowId, cancellationToken);
        // A missing workflow, a step not found in the detail, and a step without a template all
        // yield null here and end in the same validation error, even though the step itself was
        // already added.
        var createdStepId = detail?.Steps.FirstOrDefault(item => item.Id == addStep.Value)?.TemplateId;
        if (createdStepId is null)
            return Result.Failure<Guid>(new Error("validation_error", "Step was created without a template.", ErrorType.Validation));

        return Result.Success(createdStepId.Value);
    }

    public Task<Result> FinalizeNewWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default) =>
        _workflowCatalog.UploadToPlatformAsync(workflowId, cancellationToken);

    public Task<string?> GetDocumentsRootAsync(CancellationToken cancellationToken = default) =>
        _settingsStore.GetAsync("WhatsAppApi.DocumentsRootFolder", cancellationToken);

    /// <summary>
    /// A blank path is stored as null; any other path is stored trimmed.
    /// </summary>
    public Task SetDocumentsRootAsync(string? path, CancellationToken cancellationToken = default) =>
        _settingsStore.SetAsync(
            "WhatsAppApi.DocumentsRootFolder",
            string.IsNullOrWhiteSpace(path) ? null : path.Trim(),
            cancellationToken);

    /// <summary>
    /// Parsing and re-formatting returns the normalized keyword text rather than the raw stored
    /// string; the setter below applies the same round trip, so the stored value and the displayed
    /// value share one format.
    /// </summary>
    public async Task<string> GetSubmittedKeywordsAsync(CancellationToken cancellationToken = default)
    {
        var raw = await _settingsStore.GetAsync("Ca.DocumentSubmittedKeywords", cancellationToken);
        var parsed = WhatsAppInboundKeywords.ParseSubmittedKeywords(raw);
        return WhatsAppInboundKeywords.FormatSubmittedKeywords(parsed);
    }

    public Task SetSubmittedKeywordsAsync(string keywords, CancellationToken cancellationToken = default)
    {
        var parsed = WhatsAppInboundKeywords.ParseSubmittedKeywords(keywords);
        return _settingsStore.SetAsync(
            "Ca.DocumentSubmittedKeywords",
            WhatsAppInboundKeywords.FormatSubmittedKeywords(parsed),
            cancellationToken);
    }

    /// <summary>
    /// Picks the workflow whose FilingTypeCode matches the filing's Code ignoring case. Ordering by
    /// IsDefault descending puts true first, then Name breaks ties, and the first match wins.
    /// </summary>
    private async Task<CaSetupFilingPackage> BuildPackageAsync(
        FilingTypeListItem filing,
        IReadOnlyList<WorkflowDefinitionListItem> workflows,
        CancellationToken cancellationToken)
    {
        var workflowItem = workflows
            .Where(item => string.Equals(item.FilingTypeCode, filing.Code, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.IsDefault)
            .ThenBy(item => item.Name)
            .FirstOrDefault();

        // No matching workflow gives a package with a null Workflow and an empty step list, which
        // callers see the same way as a missing detail below.
        if (workflowItem is null)
        {
            return new CaSetupFilingPackage
            {
                FilingType = filing,
                Workflow = null,
                Steps = [],
            };
        }

        var detail = await _workflowCatalog.GetByIdAsync(workflowItem.Id, cancellationToken);
        if (detail is null)
        {
            return new CaSetupFilingPackage
            {
                FilingType = filing,
                Workflow = null,
                Steps = [],
            };
        }

        var steps = new List<CaSetupStepPackage>();
        // Steps keep the order in which the workflow detail lists them, and each template is
        // fetched separately.
        foreach (var step in detail.Steps)
        {
            // A step with no template id, or whose template is not found, is shown as Draft
            // with no code or name.
            var approvalStatus = WhatsAppApprovalStatus.Draft;
            string? templateCode = null;
            string? templateName = null;

            if (step.TemplateId is { } templateId)
            {
                var template = await _templateRepository.GetByIdAsync(templateId, cancellationToken);
                if (template is not null)
                {
                    approvalStatus = template.WhatsAppApprovalStatus;
                    templateCode = template.Code;
                    templateName = template.Name;
                }
            }

            steps.Add(new CaSetupStepPackage
            {
                Step = step,
                TemplateCode = templateCode,
                TemplateName = templateName,
                ApprovalStatus = approvalStatus,
            });
        }

        // Workflow holds the full detail rather than the list item, so callers see the same steps
        // that were paired with templates above.
        return new CaSetupFilingPackage
        {
            FilingType = filing,
            Workflow = detail,
            Steps = steps,
        };
    }
}
