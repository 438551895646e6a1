using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Services.Templates;

/// <summary>Outcome of submitting a template body to Meta for review.</summary>
public enum TemplateSubmitOutcome
{
    /// <summary>New template created on Meta.</summary>
    Created,

    /// <summary>Already <see cref="Shared.Contracts.Enums.WhatsAppApprovalStatus.Approved"/> on Meta.</summary>
    ReusedApproved,

    /// <summary>Already <see cref="Shared.Contracts.Enums.WhatsAppApprovalStatus.Pending"/> on Meta (still in review).</summary>
    AlreadyInReview,

    /// <summary>Same name was <see cref="Shared.Contracts.Enums.WhatsAppApprovalStatus.Pending"/> on Meta; user confirmed delete + recreate.</summary>
    RecreatedFromPending,

    /// <summary>Fixed locally as <see cref="Shared.Contracts.Enums.WhatsAppApprovalStatus.Rejected"/>; remote copy updated on Meta.</summary>
    UpdatedRejected,

    /// <summary>User cancelled a destructive delete-and-resubmit confirmation.</summary>
    Cancelled,

    /// <summary>Same name exists as <see cref="Shared.Contracts.Enums.TemplateCategory.Paused"/> on Meta; user confirmed reuse.</summary>
    ReusedPaused
}
