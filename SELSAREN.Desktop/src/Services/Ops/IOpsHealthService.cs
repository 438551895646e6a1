using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SELSAREN.Desktop.Services.Ops;

/// <summary>
/// Surfaces operational attention items — template approval changes, rate limits, failed
/// steps, missing config — sourced from local DB rows the module already maintains.
/// Anything needing a round trip to Meta or SELSAREN Cloud lives in the support bundle, not here.
/// </summary>
public interface IOpsHealthService
{
    /// <summary>Returns items that warrant CA action, severity-ordered.</summary>
    Task<IReadOnlyList<OpsHealthItem>> GetAttentionItemsAsync(CancellationToken cancellationToken = default);
}

/// <summary>What to do when the CA clicks the chip's action button.</summary>
public enum OpsHealthAction
{
    /// <summary>
    /// Maps the chip button to a destination; None means the chip shows no action.
    /// </summary>
    None,
    OpenSettings,
    OpenReminderHistory,
    OpenCostDashboard,
    OpenApiOnboarding
}
