/*
 * Declares the positional records that SqliteHistoryStore nests for its own use: cursor data,
 * retention sweeps and candidates, deletion-job identities, writer runtime, and an internal
 * recovery candidate.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// As a positional record, two payloads with identical field values compare equal, and every
    /// time value here is a plain long rather than a DateTimeOffset.
    /// </summary>
    private sealed record CursorPayload(int Version, string UserId, long AccountGeneration,
        string QueryFingerprint, long QueryRevision, long SnapshotMaxAdmissionSequence,
        long TotalCount, long LastCreatedAtUtcMs, long LastAdmissionSequence);

    /// <summary>
    /// Both cursor fields are nullable, so a sweep can exist with no cursor position recorded.
    /// </summary>
    private sealed record RetentionSweep(string UserId, HistoryRetentionPolicy Policy,
        DateTimeOffset EvaluatedAtUtc, long HighWatermark,
        long? CursorCreatedAtUtcMs, long? CursorAdmissionSequence);

    private sealed record RetentionCandidate(Guid AttemptId, DateTimeOffset CreatedAtUtc,
        long AdmissionSequence);

    /// <summary>
    /// AttemptId is nullable, so an identity can name a scope without a single attempt; record
    /// equality compares both fields.
    /// </summary>
    private sealed record DeletionJobIdentity(HistoryStorageDeletionScope Scope,
        Guid? AttemptId);

    /// <summary>
    /// Groups a connection, a queue and a task into one value.
    /// </summary>
    private sealed record WriterRuntime(SqliteConnection Connection,
        HistoryWriterQueue Queue, Task Task);

    internal sealed partial record HistoryRecoveryCandidate(
        Guid AttemptId,
        string UserId,
        HistoryStorageRecordState RecordState,
        long RecordRowVersion,
        HistoryStorageAttemptOutcome? Stage6Outcome,
        HistoryStorageAudioState AudioState,
        string RelativePath,
        long? VerifiedByteLength,
        long? VerifiedLastChunkSequence,
        long AudioRowVersion);
}
