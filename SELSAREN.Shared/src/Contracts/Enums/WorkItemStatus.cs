namespace SELSAREN.Shared.Contracts.Enums;

public enum WorkItemStatus
{
    Active = 1,
    Paused = 2,
    Completed = 3,
    Cancelled = 4,
    /// <summary>
    /// Lapsed, surrendered or otherwise out of force; its reminders are skipped.
    /// </summary>
    Inactive = 5
}
