using System.Threading;
using System.Threading.Tasks;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Services.WhatsApp;

/// <summary>Tracks and evaluates WhatsApp API guided-onboarding completion (WON-009).</summary>
public interface IWhatsAppApiOnboardingService
{
    /// <summary>True when onboarding has been completed or skipped for this install.</summary>
    Task<bool> IsCompleteAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns the persisted onboarding state row, creating it if absent.</summary>
    Task<WhatsAppApiOnboardingState> GetStateAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists onboarding state changes.</summary>
    Task SaveStateAsync(WhatsAppApiOnboardingState state, CancellationToken cancellationToken = default);

    /// <summary>Returns whether WhatsApp API credentials are stored and the platform is linked.</summary>
    Task<bool> IsWhatsAppConnectedAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns whether at least one Approved WhatsApp template exists locally for this installation.</summary>
    Task<bool> HasApprovedTemplateAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns whether at least one import (manual CSV/Excel or watch-folder auto-sync) has completed.</summary>
    Task<bool> HasImportedDataAsync(CancellationToken cancellationToken = default);

    /// <summary>Marks a specific step complete without full CA interaction (e.g. resuming after a restart).</summary>
    Task MarkStepCompleteAsync(WhatsAppApiOnboardingStep step, CancellationToken cancellationToken = default);

    /// <summary>Records the CA's messaging mode choice.</summary>
    Task SetMessagingModeAsync(WhatsAppApiMessagingMode mode, CancellationToken cancellationToken = default);

    /// <summary>Marks onboarding complete.</summary>
    Task CompleteAsync(CancellationToken cancellationToken = default);
}

/// <summary>Steps in the WhatsApp API guided onboarding flow.</summary>
public enum WhatsAppApiOnboardingStep
{
    /// <summary>
    /// Values start at 1 and follow the order the onboarding screens run in; MarkStepCompleteAsync
    /// takes these values, so renumbering affects which step is recorded.
    /// </summary>
    Connect = 1,
    ChooseMode = 2,
    ImportData = 3,
    Template = 4,
    GetStarted = 5,
}

/// <summary>The CA's chosen WhatsApp API messaging mode.</summary>
public enum WhatsAppApiMessagingMode
{
    /// <summary>On-demand sends only — no workflow schedules.</summary>
    AdHoc = 0,

    /// <summary>Full 15-day compliance reminder workflows — daily automated schedule.</summary>
    Workflow = 1,
}
