using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Templates;

/// <summary>CA-managed WhatsApp template lifecycle: local CRUD, Meta processing, and list refresh.</summary>
public interface IWhatsAppTemplateRepositoryService
{
    /// <summary>Lists CA-built templates, optionally filtered by search text, status, or channel (WhatsApp / SMS).</summary>
    Task<IReadOnlyList<Template>> ListAsync(
        string? search = null,
        WhatsAppApprovalStatus? approvalStatus = null,
        CommunicationProvider? channel = null,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the template by id, or <c>null</c> when not found.</summary>
    Task<Template?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Creates <paramref name="request"/>.<see cref="UpsertDesktopTemplateRequest.Id"/> or updates the matching row.</summary>
    Task<Result<Template>> SaveAsync(UpsertDesktopTemplateRequest request, CancellationToken cancellationToken = default);

    /// <summary>Soft-deletes the template when Meta has not approved it.</summary>
    Task<Result> SoftDeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Submits the template body to Meta for approval (Rejected → new submit).</summary>
    Task<Result<TemplateSubmitResult>> SubmitForApprovalAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Polls Meta for the current approval status of a submitted template.</summary>
    Task<Result<Template>> RefreshStatusAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Re-checks Meta status for every local WhatsApp template still in <see cref="WhatsAppApprovalStatus.Pending"/>.</summary>
    Task<Result> RefreshPendingAsync(CancellationToken cancellationToken = default);
}
