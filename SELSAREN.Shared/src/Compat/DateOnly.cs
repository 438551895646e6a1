/*
 * Stores a calendar date as a count of whole days since DateTime's zero point, so comparison,
 * equality and hashing are integer operations on that count. AddDays adds to the count directly.
 * Calendar parts and month or year arithmetic go through DateTime and back. JSON uses
 * DateOnlyJsonConverter.
 */
using System.Globalization;

namespace System;

/// <summary>
/// .NET Framework has no DateOnly; this stands in for the members the code uses: a calendar date
/// without time, compared and formatted by its date alone.
/// </summary>
[Text.Json.Serialization.JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IComparable, IFormattable
{
    /// <summary>
    /// The count is Ticks / TicksPerDay. Integer division drops the time of day, so any time on a
    /// given date maps to that date's number. Day 0 is DateTime.MinValue's date.
    /// </summary>
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    /// <summary>
    /// DateTime validates the parts, so an impossible date such as month 13 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public DateOnly(int year, int month, int day)
        : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay))
    {
    }

    public int Year => ToDateTime().Year;
    public int Month => ToDateTime().Month;
    public int Day => ToDateTime().Day;

    /// <summary>
    /// Both the time of day and the DateTimeKind are discarded.
    /// </summary>
    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

    public DateOnly AddDays(int days) => new(_dayNumber + days);
    /// <summary>
    /// DateTime clamps the day to the target month's length, so the 31st plus one month lands on
    /// that month's last day.
    /// </summary>
    public DateOnly AddMonths(int months) => FromDateTime(ToDateTime().AddMonths(months));
    public DateOnly AddYears(int years) => FromDateTime(ToDateTime().AddYears(years));

    /// <summary>
    /// The result is midnight with Kind Unspecified.
    /// </summary>
    public DateTime ToDateTime() => new((long)_dayNumber * TimeSpan.TicksPerDay);
    public DateTime ToDateTime(TimeOnly time) => ToDateTime().Add(time.ToTimeSpan());
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => DateTime.SpecifyKind(ToDateTime(time), kind);

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider) =>
        FromDateTime(DateTime.ParseExact(s, format, provider));

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);
    /// <summary>
    /// A non-DateOnly argument, null included, returns 1, which orders it before this value.
    /// </summary>
    public int CompareTo(object? obj) => obj is DateOnly other ? CompareTo(other) : 1;
    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => _dayNumber;

    public override string ToString() => ToDateTime().ToString("d", CultureInfo.CurrentCulture);
    public string ToString(string? format) => ToString(format, CultureInfo.CurrentCulture);
    public string ToString(IFormatProvider? provider) => ToString("d", provider);
    /// <summary>
    /// A null or empty format gives "d", the provider's short date. "o" or "O" gives "yyyy-MM-dd".
    /// Any other format is passed to DateTime unchanged.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) =>
        ToDateTime().ToString(string.IsNullOrEmpty(format) || format == "o" || format == "O" ? (format is null or "" ? "d" : "yyyy-MM-dd") : format, provider);

    public static bool operator ==(DateOnly left, DateOnly right) => left._dayNumber == right._dayNumber;
    public static bool operator !=(DateOnly left, DateOnly right) => left._dayNumber != right._dayNumber;
    public static bool operator <(DateOnly left, DateOnly right) => left._dayNumber < right._dayNumber;
    public static bool operator >(DateOnly left, DateOnly right) => left._dayNumber > right._dayNumber;
    public static bool operator <=(DateOnly left, DateOnly right) => left._dayNumber <= right._dayNumber;
    public static bool operator >=(DateOnly left, DateOnly right) => left._dayNumber >= right._dayNumber;
}
