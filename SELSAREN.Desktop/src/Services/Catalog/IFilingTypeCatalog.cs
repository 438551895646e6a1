/*
 * Queries and edits the local filing type catalog by module type. ListAsync,
 * ListForCurrentModuleAsync and GetByCodeAsync return FilingTypeCache entities, while ListAllAsync
 * and GetByIdAsync return FilingTypeListItem views. A code lookup needs the module type alongside
 * the code. UpsertAsync yields a Guid in its Result, and removal goes through DeactivateAsync.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Catalog;

public interface IFilingTypeCatalog
{
    Task<IReadOnlyList<FilingTypeCache>> ListAsync(string moduleType, CancellationToken cancellationToken = default);

    /// <summary>Filing types across modules or filtered to one module.</summary>
    Task<IReadOnlyList<FilingTypeListItem>> ListAllAsync(
        string? moduleType = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FilingTypeCache>> ListForCurrentModuleAsync(CancellationToken cancellationToken = default);

    Task<FilingTypeCache?> GetByCodeAsync(string moduleType, string code, CancellationToken cancellationToken = default);

    Task<FilingTypeListItem?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Result<Guid>> UpsertAsync(UpsertFilingTypeLocalRequest request, CancellationToken cancellationToken = default);

    Task<Result> DeactivateAsync(Guid id, CancellationToken cancellationToken = default);
}
