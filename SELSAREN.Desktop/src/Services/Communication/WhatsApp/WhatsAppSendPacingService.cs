/*
 * Rate-limits outgoing WhatsApp sends in memory. A send time is the latest of: now, a randomized
 * gap after the last send, an hourly cap, a daily cap counted from local midnight, and the end of
 * quiet hours. Callers ask for a slot before sending and must report each success through
 * RecordSuccessfulSend. A slot is not reserved, so the counts change only when a success is
 * reported. All shared state is accessed under _gate, and the methods ending in Unsafe expect that
 * lock to be held already.
 */
using SELSAREN.Desktop.Configuration;
using Microsoft.Extensions.Options;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public readonly record struct SendSlotResult(bool Allowed, DateTimeOffset NextAllowedTime);

public sealed class WhatsAppSendPacingService : IWhatsAppSendPacingService
{
    private readonly IOptions<WhatsAppDesktopOptions> _options;
    private readonly IHumanTimingCalculator _timingCalculator;
    private readonly TimeZoneInfo _timeZone;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the successful send times that are still needed for the hourly and daily counts.
    /// </summary>
    private readonly List<DateTimeOffset> _successfulSends = new();
    /// <summary>
    /// Only ever moves later, so a shorter new gap never pulls it earlier.
    /// </summary>
    private DateTimeOffset? _nextGapAllowedAt;

    public WhatsAppSendPacingService(
        IOptions<WhatsAppDesktopOptions> options,
        IHumanTimingCalculator timingCalculator)
        : this(options, timingCalculator, TimeZoneInfo.Local)
    {
    }

    public WhatsAppSendPacingService(
        IOptions<WhatsAppDesktopOptions> options,
        IHumanTimingCalculator timingCalculator,
        TimeZoneInfo timeZone)
    {
        _options = options;
        _timingCalculator = timingCalculator;
        _timeZone = timeZone;
    }

    /// <summary>
    /// Allowed is true when no limit pushes the time past now, and in that case now is returned as
    /// the time.
    /// </summary>
    public SendSlotResult TryAcquireSendSlot(DateTimeOffset now)
    {
        lock (_gate)
        {
            var nextAllowed = ComputeNextAllowedUnsafe(now);

            if (nextAllowed > now)
            {
                return new SendSlotResult(false, nextAllowed);
            }

            return new SendSlotResult(true, now);
        }
    }

    /// <summary>
    /// Prunes relative to sentAt rather than the current time.
    /// </summary>
    public void RecordSuccessfulSend(DateTimeOffset sentAt)
    {
        lock (_gate)
        {
            _successfulSends.Add(sentAt);
            PruneUnsafe(sentAt);

            var gap = _timingCalculator.ComputeInterMessageGap();
            var earliestNext = sentAt + gap;

            if (_nextGapAllowedAt is null || earliestNext > _nextGapAllowedAt.Value)
            {
                _nextGapAllowedAt = earliestNext;
            }
        }
    }

    public DateTimeOffset GetNextAllowedSendTime(DateTimeOffset now)
    {
        lock (_gate)
        {
            return ComputeNextAllowedUnsafe(now);
        }
    }

    /// <summary>
    /// Takes the maximum over all candidates. DateTimeOffset compares instants, so values with
    /// different offsets can be mixed.
    /// </summary>
    private DateTimeOffset ComputeNextAllowedUnsafe(DateTimeOffset now)
    {
        PruneUnsafe(now);

        var options = _options.Value;
        var candidates = new List<DateTimeOffset> { now };

        if (_nextGapAllowedAt is { } gapAllowed && gapAllowed > now)
        {
            candidates.Add(gapAllowed);
        }

        // A configured value of zero or less is treated as 1.
        var maxPerHour = Math.Max(1, options.MaxMessagesPerHour);
        var hourWindowStart = now.AddHours(-1);
        var sendsInLastHour = _successfulSends.Count(t => t >= hourWindowStart);

        // For example, with a cap of 3, sends at 10:05, 10:20 and 10:40, and now at 10:50, the
        // next time is 11:05, one hour after the oldest send in the window.
        if (sendsInLastHour >= maxPerHour)
        {
            var oldestInHour = _successfulSends
                .Where(t => t >= hourWindowStart)
                .OrderBy(t => t)
                .First();
            candidates.Add(oldestInHour.AddHours(1));
        }

        var maxPerDay = Math.Max(1, options.MaxMessagesPerDay);
        var localNow = TimeZoneInfo.ConvertTime(now, _timeZone);
        var localDayStart = new DateTimeOffset(localNow.Date, localNow.Offset);
        // Each stored time is converted to local time, so a send from before local midnight does
        // not count toward today.
        var sendsToday = _successfulSends.Count(t => TimeZoneInfo.ConvertTime(t, _timeZone) >= localDayStart);

        if (sendsToday >= maxPerDay)
        {
            var nextLocalDay = localDayStart.AddDays(1);
            candidates.Add(nextLocalDay.ToUniversalTime());
        }

        var quietStart = options.QuietHoursStart;
        var quietEnd = options.QuietHoursEnd;
        if (IsInQuietHours(localNow.TimeOfDay, quietStart, quietEnd))
        {
            candidates.Add(NextQuietHoursEnd(localNow, quietEnd).ToUniversalTime());
        }

        return candidates.Max();
    }

    /// <summary>
    /// Keeps whichever cutoff is earlier, one hour ago or local midnight, so both windows stay
    /// complete. At 15:00 the cutoff is midnight, while at 00:30 it is 23:30 of the previous day.
    /// </summary>
    private void PruneUnsafe(DateTimeOffset now)
    {
        var localNow = TimeZoneInfo.ConvertTime(now, _timeZone);
        var localDayStart = new DateTimeOffset(localNow.Date, localNow.Offset);
        var retainAfter = now.AddHours(-1);
        var dayUtc = localDayStart.ToUniversalTime();

        if (dayUtc < retainAfter)
        {
            retainAfter = dayUtc;
        }

        _successfulSends.RemoveAll(t => t < retainAfter);
    }

    /// <summary>
    /// Equal start and end means there are no quiet hours. When start is later than end, the range
    /// wraps past midnight: with 22:00–07:00, both 23:30 and 06:59 are quiet, but 07:00 is not.
    /// </summary>
    private static bool IsInQuietHours(TimeSpan localTimeOfDay, TimeOnly start, TimeOnly end)
    {
        var startSpan = start.ToTimeSpan();
        var endSpan = end.ToTimeSpan();

        if (startSpan == endSpan)
        {
            return false;
        }

        if (startSpan > endSpan)
        {
            return localTimeOfDay >= startSpan || localTimeOfDay < endSpan;
        }

        return localTimeOfDay >= startSpan && localTimeOfDay < endSpan;
    }

    /// <summary>
    /// At 02:00 with an end of 07:00, it returns 07:00 the same day. At 23:30, it returns 07:00 the
    /// next day.
    /// </summary>
    private static DateTimeOffset NextQuietHoursEnd(DateTimeOffset localNow, TimeOnly quietEnd)
    {
        var endToday = new DateTimeOffset(localNow.Date + quietEnd.ToTimeSpan(), localNow.Offset);

        if (localNow < endToday)
        {
            return endToday;
        }

        return endToday.AddDays(1);
    }
}
