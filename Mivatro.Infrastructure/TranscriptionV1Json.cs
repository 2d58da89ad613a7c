/*
 * Shared serializer options: web defaults with property names written in lower snake_case.
 */
using System.Text.Json;

namespace Mivatro.Infrastructure;

internal static class TranscriptionV1Json
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}
