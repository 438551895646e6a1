namespace SELSAREN.Shared.Contracts.Notifications;

/// <summary>
/// What INotificationService sends; no caller reads a member of it yet.
/// </summary>
public sealed record NotificationRequest;
