using System.Threading;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.Services.Templates;

/// <summary>
/// Yes/no confirmation for a stale duplicate template — same name exists on WhatsApp in a
/// state the CA already confirmed (Approved, Pending, or Rejected) but local DB has no row.
/// </summary>
public interface ITemplateSubmitPrompt
{
    /// <summary>
    /// Asks whether to reuse an already-<see cref="Shared.Contracts.Enums.WhatsAppApprovalStatus.Approved"/> template.
    /// </summary>
    Task<bool> ConfirmReuseApprovedAsync(
        string metaName,
        string language,
        string? warning,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks whether to delete the stuck <see cref="Shared.Contracts.Enums.WhatsAppApprovalStatus.Pending"/> remote template and create a new submission.
    /// </summary>
    Task<bool> ConfirmDeletePendingAndResubmitAsync(
        string metaName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks whether to reuse a WhatsApp template whose category is <see cref="Shared.Contracts.Enums.TemplateCategory.Paused"/> —
    /// Meta suppressed delivery without rejecting it. Yes reuses (no new row); No cancels so
    /// the CA can fix the body/title before a fresh submission.
    /// </summary>
    Task<bool> ConfirmReusePausedAsync(
        string metaName,
        string status,
        CancellationToken cancellationToken = default);
}
