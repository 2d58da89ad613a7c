/*
 * Declares two immutable records for history storage. One carries a page of projected records with
 * the total count, continuation cursor, query revision and optional failure code. The other
 * describes a deletion job with its scope, target, attempt count and next attempt time.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;
using System.Runtime.CompilerServices;

namespace Mivatro.Infrastructure;

/// <summary>
/// SnapshotMaxAdmissionSequence defaults to 0 and FailureCode to null, so callers that have neither
/// may omit them.
/// </summary>
public sealed record HistoryStoragePageResult(
    HistoryStoragePageResultKind Kind,
    IReadOnlyList<HistoryStorageRecordProjection> Records,
    long TotalCount,
    string NextCursor,
    long? QueryRevision,
    long SnapshotMaxAdmissionSequence = 0,
    string FailureCode = null);

/// <summary>
/// Both timestamp properties serialize through UtcIsoDateTimeOffsetConverter instead of the default
/// DateTimeOffset JSON handling.
/// </summary>
public sealed record HistoryStorageDeletionJob(
    string JobKey,
    HistoryStorageDeletionScope Scope,
    Guid? TargetAttemptId,
    string UserId,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(UtcIsoDateTimeOffsetConverter))] DateTimeOffset NotBeforeUtc,
    int AttemptCount,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(UtcIsoDateTimeOffsetConverter))] DateTimeOffset NextAttemptAtUtc,
    HistoryStorageDeletionFailureCode? FailureCode,
    long RowVersion);
