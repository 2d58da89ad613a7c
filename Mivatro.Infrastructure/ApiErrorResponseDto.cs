using System.Text.Json.Serialization;

namespace Mivatro.Infrastructure;

/// <summary>The service's error body: {"error": {"code": "...", "message": "..."}}.</summary>
internal sealed record ApiErrorResponseDto(
    [property: JsonPropertyName("error")] ApiErrorDto? Error);

internal sealed record ApiErrorDto(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string? Message = null);
