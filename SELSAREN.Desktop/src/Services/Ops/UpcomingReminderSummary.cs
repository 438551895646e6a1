namespace SELSAREN.Desktop.Services.Ops;

/// <summary>
/// The reminders still to fire: the soonest few in order, and how many fall today and later.
/// </summary>
public sealed class UpcomingReminderSummary
{
    public IReadOnlyList<UpcomingReminderItem> Items { get; init; } = [];
    public int TodayCount { get; init; }
    public int FutureCount { get; init; }

    /// <summary>
    /// The soonest reminder, or null when none is pending.
    /// </summary>
    public UpcomingReminderItem? Next => Items.Count > 0 ? Items[0] : null;
}

/// <summary>
/// One pending reminder step; DisplayText is what lists show.
/// </summary>
public sealed class UpcomingReminderItem
{
    public Guid StepInstanceId { get; init; }
    public DateTimeOffset ScheduledTime { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public string StepName { get; init; } = string.Empty;

    public string DisplayText => $"{ScheduledTime.LocalDateTime:g} · {CustomerName} · {Reference} · {StepName}";

    public override string ToString() => DisplayText;
}
