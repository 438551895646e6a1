/*
 * Turns a preferred local wall-clock time into a UTC send instant.
 */
namespace SELSAREN.Desktop.Services.Communication;

public static class PreferredSendScheduler
{
    public static DateTimeOffset NextOccurrence(TimeOnly preferred, DateTimeOffset utcNow)
    {
        var localNow = TimeZoneInfo.ConvertTime(utcNow, TimeZoneInfo.Local);
        var todayAt = new DateTimeOffset(localNow.Date.Add(preferred.ToTimeSpan()), localNow.Offset);
        // The comparison is strict, so a preferred time equal to now rolls over to tomorrow.
        if (todayAt > localNow)
        {
            return todayAt.ToUniversalTime();
        }

        var tomorrowAt = todayAt.AddDays(1);
        return tomorrowAt.ToUniversalTime();
    }

    public static DateTimeOffset OnDate(DateOnly date, TimeOnly? preferred)
    {
        if (preferred is null)
        {
            // Without a preferred time, the result is midnight UTC of that date, not local
            // midnight.
            return new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        }

        var local = date.ToDateTime(preferred.Value);
        // The offset is looked up for the target date, so daylight saving on that day applies.
        var offset = TimeZoneInfo.Local.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }
}
