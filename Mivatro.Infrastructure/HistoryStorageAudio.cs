/*
 * Immutable record describing the stored audio of one attempt and its state.
 */
namespace Mivatro.Infrastructure;

/// <summary>
/// RowVersion defaults to 1 when not given.
/// </summary>
public sealed record HistoryStorageAudio(
    Guid AttemptId,
    HistoryStorageAudioState State,
    string RelativePath,
    string FormatCode,
    long? VerifiedByteLength,
    long? VerifiedLastChunkSequence,
    byte[]? ContentSha256,
    HistoryStorageAudioUnavailableReason? UnavailableReason,
    DateTimeOffset UpdatedAtUtc,
    long RowVersion = 1);
