using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Results;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// CA-authored message templates for one-time sends; mutating calls return a Result rather than
/// throwing on validation failure.
/// </summary>
public interface IOneTimeSendTemplateService
{
    /// <summary>Lists all CA-authored one-time-send templates ordered by name.</summary>
    Task<IReadOnlyList<OneTimeSendTemplate>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns the template with <paramref name="id"/>, or <c>null</c> when not found.</summary>
    Task<OneTimeSendTemplate?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Returns the CA's historically-active one-time-send template, or <c>null</c>.</summary>
    Task<OneTimeSendTemplate?> GetActiveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Carry-forward path: validates the message previously typed in the editor, then either updates
    /// <paramref name="existingTemplateId"/> (when supplied and the type still matches) or creates a
    /// new template — optionally named via <paramref name="name"/>. Returns the resulting template.
    /// </summary>
    Task<Result<OneTimeSendTemplate>> CarryForwardAsync(
        IReadOnlyList<string> mainMessages,
        string? introContent = null,
        Guid? existingTemplateId = null,
        string? name = null,
        bool updateIntroContent = true,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a new template with the given name and contents.</summary>
    Task<Result<OneTimeSendTemplate>> CreateAsync(
        string name,
        IReadOnlyList<string> mainMessages,
        string? introContent = null,
        CancellationToken cancellationToken = default);

    /// <summary>Updates an existing template.</summary>
    Task<Result<OneTimeSendTemplate>> UpdateAsync(
        Guid id,
        string name,
        IReadOnlyList<string> mainMessages,
        string? introContent = null,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes a template; clears the active selection if it pointed at this template.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
