/*
 * Contract for one sending channel: it validates its configuration, sends an untyped message
 * object, cancels by message id string and reports health as a boolean.
 */
namespace SELSAREN.Shared.Abstractions.Communication;

public interface ICommunicationProvider
{
    Task<bool> ValidateConfigurationAsync(
        CancellationToken cancellationToken = default);

    Task SendAsync(
        object message,
        CancellationToken cancellationToken = default);

    Task CancelAsync(
        string messageId,
        CancellationToken cancellationToken = default);

    Task<bool> HealthCheckAsync(
        CancellationToken cancellationToken = default);
}
