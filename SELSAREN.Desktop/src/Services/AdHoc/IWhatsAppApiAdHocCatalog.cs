using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.AdHoc;

/// <summary>
/// Ad Hoc-side answer to "which approved API templates can this user send?".
/// </summary>
public interface IWhatsAppApiAdHocCatalog
{
    /// <summary>
    /// Lists only approved templates, so every option returned can be sent.
    /// </summary>
    Task<IReadOnlyList<AdHocTemplateOption>> ListApprovedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a single approved API template. Returns a typed failure if the template is missing or not approved.
    /// </summary>
    Task<Result<Template>> GetApprovedAsync(Guid catalogTemplateId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Quick credential check for the WhatsApp API.
    /// </summary>
    Task<Result> EnsureCredentialsAsync(CancellationToken cancellationToken = default);
}
