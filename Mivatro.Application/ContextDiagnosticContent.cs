using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Context facts captured at a given stage for diagnostics.
/// </summary>
public sealed record ContextDiagnosticContent(
    ContextContentStage Stage,
    string? WireContextJson = null,
    TranscriptionProtocolCapability? Protocol = null,
    bool? WriteStarted = null,
    JsonElement? StageMaterial = null)
{
    /// <summary>
    /// Unknown JSON properties met during deserialisation are kept here.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? HistoricalContent { get; init; }
}
