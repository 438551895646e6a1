/*
 * Stores a time of day as ticks since midnight. The tick constructor normalises every value into
 * [0, TicksPerDay), so Add, AddHours and the component constructors all wrap within one day.
 * Parsing tries TimeSpan text first, then date-less DateTime text. Formatting goes through a
 * DateTime on day zero. Comparison and equality use the tick count. TimeOnlyTypeConverter turns
 * settings strings into values using the invariant culture.
 */
using System.Globalization;

namespace System;

/// <summary>
/// .NET Framework has no TimeOnly; this stands in for the members the code uses: a time of day
/// from midnight up to, not including, the next midnight.
/// </summary>
[Text.Json.Serialization.JsonConverter(typeof(TimeOnlyJsonConverter))]
[ComponentModel.TypeConverter(typeof(TimeOnlyTypeConverter))]
public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>, IComparable, IFormattable
{
    private readonly long _ticks;

    /// <summary>
    /// C#'s % keeps the dividend's sign, so adding a day and taking % again maps negatives into
    /// range. For example, minus one hour becomes 23:00 and 25 hours becomes 01:00.
    /// </summary>
    public TimeOnly(long ticks) => _ticks = ((ticks % TimeSpan.TicksPerDay) + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay;

    /// <summary>
    /// TimeSpan accepts out-of-range parts, so hour 25 wraps to 01:00 here instead of throwing.
    /// </summary>
    public TimeOnly(int hour, int minute)
        : this(new TimeSpan(hour, minute, 0).Ticks)
    {
    }

    public TimeOnly(int hour, int minute, int second)
        : this(new TimeSpan(hour, minute, second).Ticks)
    {
    }

    public static TimeOnly MinValue => new(0);

    public long Ticks => _ticks;

    public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);
    public static TimeOnly FromTimeSpan(TimeSpan timeSpan) => new(timeSpan.Ticks);

    public TimeSpan ToTimeSpan() => new(_ticks);

    /// <summary>
    /// The sum wraps, so 23:00 plus two hours gives 01:00.
    /// </summary>
    public TimeOnly Add(TimeSpan value) => new(_ticks + value.Ticks);
    public TimeOnly AddHours(double hours) => Add(TimeSpan.FromHours(hours));

    /// <summary>
    /// On failure, Parse throws FormatException naming the text.
    /// </summary>
    public static TimeOnly Parse(string s, IFormatProvider? provider) =>
        TryParse(s, provider, DateTimeStyles.None, out var value) ? value : throw new FormatException($"'{s}' is not a time of day.");

    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out TimeOnly result)
    {
        result = default;
        // Null, empty or whitespace input fails before any parsing.
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        // Text such as "21:00" or "21:00:00" succeeds here. A negative span or a span of a day or
        // more, such as "1.02:00:00", is rejected and falls through to the DateTime attempt.
        if (TimeSpan.TryParse(s, provider, out var span) && span >= TimeSpan.Zero && span.Ticks < TimeSpan.TicksPerDay)
        {
            result = new TimeOnly(span.Ticks);
            return true;
        }

        // This path covers forms like "9:00 PM". NoCurrentDateDefault puts date-less input on
        // MinValue's date, so any text that carries a real date fails the Date check.
        if (DateTime.TryParse(s, provider, style | DateTimeStyles.NoCurrentDateDefault, out var value) && value.Date == DateTime.MinValue.Date)
        {
            result = FromDateTime(value);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike TryParse, a format that includes a date is accepted, and the date part is dropped.
    /// </summary>
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out TimeOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var value);
        result = ok ? FromDateTime(value) : default;
        return ok;
    }

    public int CompareTo(TimeOnly other) => _ticks.CompareTo(other._ticks);
    public int CompareTo(object? obj) => obj is TimeOnly other ? CompareTo(other) : 1;
    public bool Equals(TimeOnly other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is TimeOnly other && Equals(other);
    public override int GetHashCode() => _ticks.GetHashCode();

    /// <summary>
    /// "t" is the current culture's short time pattern.
    /// </summary>
    public override string ToString() => ToString("t", CultureInfo.CurrentCulture);
    public string ToString(string? format) => ToString(format, CultureInfo.CurrentCulture);
    public string ToString(IFormatProvider? provider) => ToString("t", provider);
    /// <summary>
    /// A DateTime built from the ticks falls on day zero, so time format specifiers show this time
    /// of day.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) =>
        new DateTime(_ticks).ToString(string.IsNullOrEmpty(format) ? "t" : format, provider);

    public static bool operator ==(TimeOnly left, TimeOnly right) => left._ticks == right._ticks;
    public static bool operator !=(TimeOnly left, TimeOnly right) => left._ticks != right._ticks;
    public static bool operator <(TimeOnly left, TimeOnly right) => left._ticks < right._ticks;
    public static bool operator >(TimeOnly left, TimeOnly right) => left._ticks > right._ticks;
    public static bool operator <=(TimeOnly left, TimeOnly right) => left._ticks <= right._ticks;
    public static bool operator >=(TimeOnly left, TimeOnly right) => left._ticks >= right._ticks;
    /// <summary>
    /// The difference wraps forward and is never negative. For example, 01:00 − 23:00 = (1h − 23h +
    /// 24h) % 24h = 2 hours, and equal times give zero.
    /// </summary>
    public static TimeSpan operator -(TimeOnly left, TimeOnly right) => new((left._ticks - right._ticks + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
}

/// <summary>
/// Lets settings files give a time of day as text ("21:00:00"), as options binding asks for.
/// </summary>
public sealed class TimeOnlyTypeConverter : ComponentModel.TypeConverter
{
    /// <summary>
    /// Only string is added as a source. Other source types go to the base converter.
    /// </summary>
    public override bool CanConvertFrom(ComponentModel.ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ComponentModel.ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string text ? TimeOnly.Parse(text, CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
}
