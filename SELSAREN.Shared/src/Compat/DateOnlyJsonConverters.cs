/*
 * JSON converters that carry DateOnly as "yyyy-MM-dd" text and TimeOnly as "HH:mm:ss" text, using
 * the invariant culture both ways. The JsonConverter attributes on the two structs select them.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// Writes DateOnly and TimeOnly as ISO text, as newer runtimes' JSON does, instead of as objects.
/// </summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    /// <summary>
    /// Reading is exact, so any other date layout throws FormatException. A JSON null token reads
    /// as a null string, which ParseExact rejects.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}

public sealed class TimeOnlyJsonConverter : JsonConverter<TimeOnly>
{
    /// <summary>
    /// Reading is more lenient than writing. TimeOnly.Parse accepts both "21:00" and "21:00:00".
    /// </summary>
    public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        TimeOnly.Parse(reader.GetString()!, CultureInfo.InvariantCulture);

    /// <summary>
    /// Writing keeps whole seconds only, so any fraction of a second is dropped.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
}
