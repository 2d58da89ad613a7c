/*
 * Turns a context snapshot into two size-bounded JSON WebSocket messages, a context_update and a
 * finish, that embed the same context object. Encode first trims each field to its own limit with
 * Clip, Whole or Domain, then calls Attempt, which builds the context JSON and both envelopes and
 * rejects anything over the byte caps. When the full set does not fit, Encode drops or shortens
 * fields in a fixed priority order, using Boundaries and Portion so that cuts fall only between
 * whole runes. A null result means no combination fit or nothing had content.
 */
using System.Text;
using System.Text.Json;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

internal static class ContextUploadProtocol
{
    /// <summary>
    /// The context object alone is capped here, while Attempt separately caps each whole message at
    /// MaxMessageBytes, so both limits apply.
    /// </summary>
    internal const int MaxContextBytes = 60 * 1024;
    internal const int MaxMessageBytes = 64 * 1024;
    internal const int WriteTimeoutMilliseconds = 5_000;
    /// <summary>
    /// No byte order mark, and invalid UTF-16 throws instead of being replaced, so byte counts
    /// match what is sent.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);

    internal static Encoded Encode(ContextUploadSnapshot input, string updateId, string finishId)
    {
        // Before text keeps its last 4 KiB, and the other clipped fields keep their start; the
        // control name is also capped at 512 UTF-16 units. The array order matches the snapshot
        // constructor in Attempt, so the indexes below refer to these positions.
        var fields = new[]
        {
            Clip(input.BeforeText, 4 * 1024, true),
            Clip(input.AfterText, 2 * 1024, false),
            Clip(input.SelectedText, 8 * 1024, false),
            Clip(input.Title, 1024, false),
            Whole(input.AppProcess, 256, 3 * 256),
            Domain(input.PageDomain),
            Clip(input.ControlName, 1024 + 512, false, 512)
        };
        var encoded = Attempt(fields, updateId, finishId);
        if (encoded is not null) return encoded;
        // Shrink order is selected text, after text, control name, title, then before text. Each
        // field is dropped in turn and stays dropped if the message still fails. Once dropping one
        // makes it fit, that field is binary-searched back to the most runes that still fit, and
        // that result is returned.
        foreach (var reducible in new[] { 2, 1, 6, 3, 0 })
        {
            if (fields[reducible] is not { } original) continue;
            fields[reducible] = null;
            if (Attempt(fields, updateId, finishId) is null) continue;
            var counts = Boundaries(original);
            var low = 0;
            var high = counts.Length - 1;
            var keep = 0;
            while (low <= high)
            {
                var count = low + ((high - low) / 2);
                // Count zero yields null, which the check above showed to fit, so keep is at least
                // zero.
                fields[reducible] = Portion(original, counts, count, reducible == 0);
                if (Attempt(fields, updateId, finishId) is not null)
                {
                    keep = count;
                    low = count + 1;
                }
                else high = count - 1;
            }
            fields[reducible] = Portion(original, counts, keep, reducible == 0);
            return Attempt(fields, updateId, finishId);
        }
        // As a last resort the page domain is dropped, then also the app process name; Whole and
        // Domain accept or reject these whole, so they are never shortened.
        foreach (var reducible in new[] { 5, 4 })
        {
            fields[reducible] = null;
            if (Attempt(fields, updateId, finishId) is { } recovered) return recovered;
        }
        return null;
    }

    /// <summary>
    /// With clear, the context property is written as JSON null; otherwise it is left out.
    /// </summary>
    internal static byte[] Finish(string id, bool clear) => Message("finish", id, clear ? "null"u8.ToArray() : null);

    private static Encoded Attempt(string[] fields, string updateId, string finishId)
    {
        var snapshot = new ContextUploadSnapshot(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6]);
        // An empty snapshot counts as not fitting, so Encode never returns a message without
        // content.
        if (!snapshot.HasContent) return null;
        var context = Json(snapshot);
        if (context.Length > MaxContextBytes) return null;
        var update = Message("context_update", updateId, context);
        var finish = Message("finish", finishId, context);
        if (update.Length > MaxMessageBytes || finish.Length > MaxMessageBytes) return null;
        return new Encoded(snapshot, update, finish);
    }

    internal static byte[] Json(ContextUploadSnapshot s)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        Field("before_text", s.BeforeText);
        Field("after_text", s.AfterText);
        Field("selected_text", s.SelectedText);
        Field("title", s.Title);
        Field("app_process", s.AppProcess);
        Field("page_domain", s.PageDomain);
        Field("control_name", s.ControlName);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();

        void Field(string name, string value)
        {
            // Null fields are left out rather than written as JSON null.
            if (value is not null) writer.WriteString(name, value);
        }
    }

    private static byte[] Message(string type, string id, byte[] context)
    {
        // An id over 128 UTF-16 units or failing the Unicode check throws; an empty id passes and
        // only omits request_id.
        if (id is not null && (id.Length > 128 || !ContextStageRules.Unicode(id)))
            throw new InvalidDataException("Context request identity");
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("type", type);
        if (!string.IsNullOrEmpty(id)) writer.WriteString("request_id", id);
        if (context is not null)
        {
            writer.WritePropertyName("context");
            // Written raw, so context must already be valid JSON, as produced by Json or the null
            // literal.
            writer.WriteRawValue(context);
        }
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Unlike Clip, this rejects an over-limit value entirely instead of cutting it.
    /// </summary>
    private static string Whole(string value, int units, int bytes) =>
        value is { Length: > 0 } && value.Length <= units && ContextStageRules.Unicode(value) && Strict.GetByteCount(value) <= bytes ? value : null;

    private static string Domain(string value)
    {
        value = Whole(value, 253, 253);
        // Path, query, fragment and userinfo delimiters are refused, and CheckHostName must then
        // classify the value as DNS, IPv4 or IPv6; anything else yields null.
        if (value is null || value.Contains('/') || value.Contains('?') ||
            value.Contains('#') || value.Contains('@')) return null;
        var type = System.Uri.CheckHostName(value);
        if (type is not UriHostNameType.Dns and not UriHostNameType.IPv4 and not UriHostNameType.IPv6) return null;
        return value;
    }

    private static string Clip(string value, int bytes, bool tail, int units = int.MaxValue)
    {
        if (string.IsNullOrEmpty(value) || !ContextStageRules.Unicode(value)) return null;
        if (value.Length <= units && Strict.GetByteCount(value) <= bytes) return value;
        var counts = Boundaries(value);
        var low = 0;
        var high = counts.Length - 1;
        var keep = 0;
        // Binary search over rune counts for the longest portion meeting both limits. For example,
        // 5000 ASCII bytes with a 4096-byte tail limit keeps the last 4096 characters.
        while (low <= high)
        {
            var count = low + ((high - low) / 2);
            var candidate = Portion(value, counts, count, tail);
            if (candidate is null || (candidate.Length <= units && Strict.GetByteCount(candidate) <= bytes))
            {
                keep = count;
                low = count + 1;
            }
            else high = count - 1;
        }
        return Portion(value, counts, keep, tail);
    }

    /// <summary>
    /// Builds the UTF-16 offset of every rune boundary, starting at 0. For "a😀" this gives [0, 1,
    /// 3], so Length - 1 is the rune count.
    /// </summary>
    private static int[] Boundaries(string value)
    {
        var boundaries = new List<int> { 0 };
        var units = 0;
        foreach (var rune in value.EnumerateRunes()) { units += rune.Utf16SequenceLength; boundaries.Add(units); }
        return boundaries.ToArray();
    }

    /// <summary>
    /// Takes the first count runes, or with tail the last count. For "a😀" and count 1, the head is
    /// "a", and the tail starts at boundaries[^2] = 1, giving "😀".
    /// </summary>
    private static string Portion(string value, int[] boundaries, int count, bool tail) => count == 0 ? null :
        tail ? value[boundaries[^(count + 1)]..] : value[..boundaries[count]];

    internal sealed record Encoded(ContextUploadSnapshot Snapshot, byte[] Update, byte[] Finish);
}
