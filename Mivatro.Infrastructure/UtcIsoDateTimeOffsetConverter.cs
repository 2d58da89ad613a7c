/*
 * Converts DateTimeOffset for System.Text.Json, writing UTC round-trip strings and reading any
 * offset back as UTC.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivatro.Infrastructure;

/// <summary>Writes a DateTimeOffset as a UTC ISO 8601 round-trip string and reads it back in UTC.</summary>
public sealed class UtcIsoDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// A JSON null becomes a JsonException; a value at 12:00+02:00 is returned as 10:00+00:00, the
    /// same instant.
    /// </summary>
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTimeOffset.Parse(reader.GetString() ?? throw new JsonException("A timestamp is required."),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    /// <summary>
    /// Converting first makes the "O" string always end in +00:00.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
}
