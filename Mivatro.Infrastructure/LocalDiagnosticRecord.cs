using System.Text.Json;
using System.Text.Json.Serialization;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// System.Text.Json reads and writes this type only through the named converter.
/// </summary>
[JsonConverter(typeof(LocalDiagnosticRecordJsonConverter))]
public sealed partial record LocalDiagnosticRecord(
    int SchemaVersion,
    Guid InstanceId,
    Guid SessionId,
    long Sequence,
    DateTimeOffset Timestamp,
    LocalDiagnosticEvent Event);
