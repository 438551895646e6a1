using System.Threading;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.Services.Ops;

/// <summary>
/// Read-only projection of reminders that <em>will</em> fire — counts for the dashboard
/// and a fingerprinted candidate set the tick worker can lock onto when the local clock
/// crosses into a minute in the window.
/// </summary>
public interface IUpcomingReminderQuery
{
    /// <summary>
    /// Returns counts for today/tomorrow/+7d plus the first <paramref name="take"/> candidates
    /// (oldest first) so the tick worker can fire the soonest reminders immediately.
    /// </summary>
    Task<UpcomingReminderSummary> GetUpcomingAsync(int take = 10, CancellationToken cancellationToken = default);
}
