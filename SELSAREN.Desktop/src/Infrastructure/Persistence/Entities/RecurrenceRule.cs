/*
 * Entity describing how a work item repeats: a frequency, an interval that defaults to 1, an
 * optional day of month, and an optional end date or occurrence cap, linked to one WorkItem by
 * WorkItemId.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class RecurrenceRule
{
    public Guid Id { get; set; }

    public Guid WorkItemId { get; set; }

    public RecurrenceFrequency Frequency { get; set; }

    public int Interval { get; set; } = 1;

    public int? DayOfMonth { get; set; }

    public DateOnly? EndDate { get; set; }

    public int? MaxOccurrences { get; set; }

    /// <summary>
    /// New rules start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public WorkItem? WorkItem { get; set; }
}
