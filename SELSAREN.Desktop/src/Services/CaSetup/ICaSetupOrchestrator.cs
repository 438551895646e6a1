/*
 * Backs a local setup guide for filing types and their workflow steps. It covers a completion
 * flag, loading the Ootb packages or one package by filing type id, saving filing types, toggling
 * workflows and editing steps. It also stores a documents root path and submitted keywords. A new
 * filing is built in stages: BeginNewFilingAsync returns filing and workflow ids,
 * AddNewWorkflowStepAsync adds steps under that workflow id, and FinalizeNewWorkflowAsync takes
 * the same id.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.CaSetup;

/// <summary>Local setup guide: filing types, workflow steps.</summary>
public interface ICaSetupOrchestrator
{
    /// <summary>
    /// IsSetupCompleteAsync reads the guide's completion state, and MarkSetupCompleteAsync sets it;
    /// there is no method to clear it.
    /// </summary>
    Task<bool> IsSetupCompleteAsync(CancellationToken cancellationToken = default);
    Task MarkSetupCompleteAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CaSetupFilingPackage>> LoadOotbPackagesAsync(CancellationToken cancellationToken = default);
    Task<CaSetupFilingPackage> LoadPackageAsync(Guid filingTypeId, CancellationToken cancellationToken = default);

    Task<Result> SaveFilingTypeAsync(UpsertFilingTypeLocalRequest request, CancellationToken cancellationToken = default);

    Task<Result> SetWorkflowActiveAsync(Guid workflowId, bool isActive, CancellationToken cancellationToken = default);
    Task<Result> SaveStepAsync(
        Guid stepId,
        string name,
        int offsetDays,
        bool isActive,
        string templateContent,
        CancellationToken cancellationToken = default);

    /// <summary>Saves the guide message as a step template.</summary>
    Task<Result<TemplateSubmitResult>> SubmitStepTemplateAsync(
        Guid? templateId,
        string templateCode,
        string templateName,
        string templateContent,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a new filing type with its workflow.</summary>
    Task<Result<Guid>> CreateFilingWithWorkflowAsync(
        CreateCaFilingWorkflowRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Saves filing and first step; returns filing + workflow ids for the add-step wizard.</summary>
    Task<Result<(Guid FilingTypeId, Guid WorkflowId)>> BeginNewFilingAsync(
        CreateCaFilingWorkflowRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// workflowId here is the WorkflowId half of the tuple that BeginNewFilingAsync returns.
    /// </summary>
    Task<Result<Guid>> AddNewWorkflowStepAsync(
        Guid workflowId,
        CaSetupNewStepDraft step,
        CancellationToken cancellationToken = default);

    Task<Result> FinalizeNewWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The documents root getter returns a non-null string, while the keywords getter may return
    /// null and its setter accepts null.
    /// </summary>
    Task<string> GetDocumentsRootAsync(CancellationToken cancellationToken = default);
    Task SetDocumentsRootAsync(string path, CancellationToken cancellationToken = default);

    Task<string?> GetSubmittedKeywordsAsync(CancellationToken cancellationToken = default);
    Task SetSubmittedKeywordsAsync(string? keywords, CancellationToken cancellationToken = default);
}
