/*
 * Converts LocalDiagnosticRecord to and from JSON through a private WireRecord shape, and on read
 * rejects events that use features newer than the record's schema version. Context content needs
 * v9. Context details, the ContextAnalysis stage and codes above 102 need v8. Codes above 94 are
 * refused in v5. Schema v6 stored the eight handoff join and cleanup codes as wire values 85 to
 * 92, so Read maps those values to the current codes and Write maps them back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Infrastructure;

public sealed class LocalDiagnosticRecordJsonConverter : JsonConverter<LocalDiagnosticRecord>
{
    /// <summary>
    /// Wire value of the first v6 handoff code, so entry i of V6CandidateCodes is stored as 85 + i.
    /// </summary>
    private const int FirstV6CandidateCode = 85;

    /// <summary>
    /// Position in this array is the v6 wire offset, so reordering or inserting entries changes how
    /// stored v6 logs decode.
    /// </summary>
    private static readonly DiagnosticCode[] V6CandidateCodes =
    [
        DiagnosticCode.OperationHandoffJoined,
        DiagnosticCode.OperationHandoffJoinStarted,
        DiagnosticCode.OperationHandoffJoinCompleted,
        DiagnosticCode.OperationHandoffJoinFailure,
        DiagnosticCode.OperationHandoffCleanupEntered,
        DiagnosticCode.OperationHandoffCleanupCompleted,
        DiagnosticCode.OperationHandoffCleanupCanceled,
        DiagnosticCode.OperationHandoffCleanupRetriesExhausted
    ];

    public override LocalDiagnosticRecord? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var wire = JsonSerializer.Deserialize<WireRecord>(ref reader, options);
        if (wire is null)
        {
            return null;
        }

        var evt = wire.Event;
        if (wire.SchemaVersion < 9 && evt?.ContextContent is not null)
        {
            throw new JsonException("Context content diagnostics require schema v9.");
        }

        if (wire.SchemaVersion == 6 && evt is not null)
        {
            var candidateIndex = (int)evt.Code - FirstV6CandidateCode;
            // For example, wire code 87 gives index 2 and becomes OperationHandoffJoinStarted.
            // Code 93 gives index 8, past the eight entries, and is rejected. Codes below 85 give
            // a negative index and are kept as they are.
            if (candidateIndex >= V6CandidateCodes.Length)
            {
                throw new JsonException("Unknown diagnostic code for schema v6.");
            }

            if (candidateIndex >= 0)
            {
                evt = evt with { Code = V6CandidateCodes[candidateIndex] };
            }
        }

        if (wire.SchemaVersion == 5 && evt is not null && (int)evt.Code > 94)
        {
            throw new JsonException("Unknown diagnostic code for schema v5.");
        }

        // This runs after the v6 mapping, so for a v6 record the test for codes above 102 sees the
        // mapped code.
        if (wire.SchemaVersion <= 7 && evt is not null && (evt.ContextDetails is not null || evt.Stage == DiagnosticStage.ContextAnalysis || (int)evt.Code > 102))
        {
            throw new JsonException("Context diagnostics require schema v8.");
        }

        return new LocalDiagnosticRecord(
            wire.SchemaVersion,
            wire.InstanceId,
            wire.SessionId,
            wire.Sequence,
            wire.Timestamp,
            evt);
    }

    public override void Write(Utf8JsonWriter writer, LocalDiagnosticRecord value, JsonSerializerOptions options)
    {
        var evt = value.Event;
        if (value.SchemaVersion == 6 && evt is not null)
        {
            // Only codes found in the candidate list are renumbered; any other code is written
            // unchanged.
            var candidateIndex = Array.IndexOf(V6CandidateCodes, evt.Code);
            if (candidateIndex >= 0)
            {
                evt = evt with { Code = (DiagnosticCode)(FirstV6CandidateCode + candidateIndex) };
            }
        }

        JsonSerializer.Serialize(writer, new WireRecord(
            value.SchemaVersion,
            value.InstanceId,
            value.SessionId,
            value.Sequence,
            value.Timestamp,
            evt), options);
    }

    private sealed record WireRecord(
        int SchemaVersion,
        Guid InstanceId,
        Guid SessionId,
        long Sequence,
        DateTimeOffset Timestamp,
        LocalDiagnosticEvent? Event);
}
