/*
 * Contract for sending one NotificationRequest; the cancellation token has no default.
 */
using SELSAREN.Shared.Contracts.Notifications;

namespace SELSAREN.Shared.Abstractions.Notifications;

public interface INotificationService
{
    Task SendAsync(
        NotificationRequest request,
        CancellationToken cancellationToken);
}
