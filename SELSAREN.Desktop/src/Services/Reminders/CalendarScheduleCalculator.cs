/*
 * Computes recurring calendar dates for reminders. NextAnchor finds the first occurrence on or
 * after a given date, and AdvanceAnchor moves an occurrence forward by one interval; both clamp
 * the configured day to the month's length, so day 31 lands on the last day of shorter months.
 * FirstReminderCalculator then offsets a due date by the first enabled reminder step.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Reminders;

public static class CalendarScheduleCalculator
{
    public static DateOnly NextAnchor(DateOnly fromDate, RecurrenceFrequency frequency, int interval, int dayOfMonth, int? monthOfYear = null)
    {
        ValidateDay(dayOfMonth);
        if (frequency == RecurrenceFrequency.Yearly && monthOfYear is { } configuredMonth)
        {
            ValidateMonth(configuredMonth);
            var candidate = Clamp(fromDate.Year, configuredMonth, dayOfMonth);
            // If this year's clamped date has already passed, it jumps a whole interval of years
            // ahead. Example: from June, with month 3, day 31 and interval 2, the result is March
            // 31 two years later.
            return candidate >= fromDate ? candidate : Clamp(fromDate.Year + Math.Max(1, interval), configuredMonth, dayOfMonth);
        }

        var monthlyAnchor = Clamp(fromDate.Year, fromDate.Month, dayOfMonth);
        // When this month's day has passed, the clamped anchor steps forward until it reaches
        // fromDate, so a daily or weekly schedule lands on the first anchor plus whole intervals
        // from today, never before it.
        while (monthlyAnchor < fromDate)
        {
            monthlyAnchor = AdvanceAnchor(monthlyAnchor, frequency, interval, dayOfMonth, monthOfYear);
        }

        return monthlyAnchor;
    }

    public static DateOnly AdvanceAnchor(DateOnly anchor, RecurrenceFrequency frequency, int interval, int dayOfMonth, int? monthOfYear = null)
    {
        ValidateDay(dayOfMonth);
        // A zero or negative interval counts as 1, so every advance moves strictly forward and the
        // NextAnchor loop ends.
        interval = Math.Max(1, interval);
        if (frequency == RecurrenceFrequency.Yearly && monthOfYear is { } configuredMonth)
        {
            ValidateMonth(configuredMonth);
            return Clamp(anchor.Year + interval, configuredMonth, dayOfMonth);
        }

        var next = frequency switch
        {
            RecurrenceFrequency.Daily => anchor.AddDays(interval),
            RecurrenceFrequency.Weekly => anchor.AddDays(7 * interval),
            RecurrenceFrequency.Monthly => anchor.AddMonths(interval),
            RecurrenceFrequency.Yearly => anchor.AddYears(interval),
            _ => anchor.AddMonths(interval),
        };

        // Re-clamping against dayOfMonth restores the configured day after a short month. Example:
        // February 29 plus one month gives March 29, and Clamp with day 31 then yields March 31.
        return frequency is RecurrenceFrequency.Monthly or RecurrenceFrequency.Yearly
            ? Clamp(next.Year, next.Month, dayOfMonth)
            : next;
    }

    /// <summary>
    /// Uses the local machine's current date.
    /// </summary>
    public static DateOnly ComputeNextAnchorFromToday(RecurrenceFrequency frequency, int interval, int dayOfMonth, int? monthOfYear = null) =>
        NextAnchor(DateOnly.FromDateTime(DateTime.Today), frequency, interval, dayOfMonth, monthOfYear);

    /// <summary>
    /// Example: day 31 in April becomes April 30.
    /// </summary>
    private static DateOnly Clamp(int year, int month, int day) => new(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));

    private static void ValidateDay(int dayOfMonth)
    {
        if (dayOfMonth is < 1 or > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(dayOfMonth), "Day of month must be between 1 and 31.");
        }
    }

    private static void ValidateMonth(int month)
    {
        if (month is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(month), "Month must be between 1 and 12.");
        }
    }
}

public static class FirstReminderCalculator
{
    public static DateOnly? Calculate(DateOnly nextDueDate, IEnumerable<(int StepOrder, int DaysOffset, bool Enabled)> steps)
    {
        // The nullable cast makes an empty or all-disabled step list yield null instead of an
        // offset of 0. OrderBy is stable, so steps with the same StepOrder keep their input order.
        var offset = steps
            .Where(step => step.Enabled)
            .OrderBy(step => step.StepOrder)
            .Select(step => (int?)step.DaysOffset)
            .FirstOrDefault();

        return offset is null ? null : nextDueDate.AddDays(offset.Value);
    }
}
