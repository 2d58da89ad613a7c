/*
 * Immutable value types describe the audio side of a history operation: a durable checkpoint, a
 * finalization outcome, the results of append and complete steps, a read lease ID and a read
 * descriptor. The lease ID and the descriptor validate their input in their constructors and throw
 * before any value is stored.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed record HistoryAudioCheckpoint(
    HistoryOperationIdentity Identity,
    string RelativePath,
    HistoryAudioFormat Format,
    long DurableByteLength,
    long LastChunkSequence);

public sealed record HistoryAudioFinalization(
    HistoryOperationIdentity Identity,
    HistoryAudioState State,
    string RelativePath,
    HistoryAudioFormat? Format,
    long? VerifiedByteLength,
    long? VerifiedLastChunkSequence,
    ReadOnlyMemory<byte> ContentSha256,
    HistoryAudioUnavailableReason? UnavailableReason);

public sealed record HistoryAudioAppendResult(
    HistoryAudioCheckpoint? Checkpoint = null,
    HistoryAudioUnavailableReason? Failure = null);

public sealed record HistoryAudioCompleteResult(
    HistoryAudioFinalization Finalization);

public readonly record struct HistoryAudioReadLeaseId
{
    public HistoryAudioReadLeaseId(Guid value)
    {
        // The empty GUID is rejected here, but default(HistoryAudioReadLeaseId) skips this
        // constructor, so its Value is Guid.Empty.
        if (value == Guid.Empty)
        {
            throw new ArgumentException(
                "A history audio read lease ID must not be empty.",
                nameof(value));
        }
        Value = value;
    }

    public Guid Value { get; }
}

public sealed record HistoryAudioReadDescriptor
{
    public HistoryAudioReadDescriptor(
        HistoryRecordId recordId,
        long recordRowVersion,
        long audioRowVersion,
        string relativePath,
        HistoryAudioFormat format,
        long verifiedByteLength,
        ReadOnlyMemory<byte> contentSha256)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            recordRowVersion,
            nameof(recordRowVersion));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            audioRowVersion,
            nameof(audioRowVersion));
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Only fully qualified paths are rejected, for example "C:\a.wav" on Windows. Rooted but
        // drive-relative forms such as "\a.wav" pass this check, and so does "audio/a.wav".
        if (Path.IsPathFullyQualified(relativePath))
        {
            throw new ArgumentException(
                "The managed audio path must be relative.",
                nameof(relativePath));
        }
        // The length must reach the shared minimum and be even. For example, 1001 fails the
        // low-bit test even when it is above the minimum.
        if (verifiedByteLength < HistoryStateMachine.MinimumReadyAudioBytes
            || (verifiedByteLength & 1L) != 0L)
        {
            throw new ArgumentOutOfRangeException(
                nameof(verifiedByteLength));
        }
        if (contentSha256.Length != 32)
        {
            throw new ArgumentException(
                "The verified audio hash must contain 32 bytes.",
                nameof(contentSha256));
        }
        RecordId = recordId;
        RecordRowVersion = recordRowVersion;
        AudioRowVersion = audioRowVersion;
        RelativePath = relativePath;
        Format = format;
        VerifiedByteLength = verifiedByteLength;
        // ToArray copies the bytes, so later writes to the caller's buffer do not change the
        // stored hash.
        ContentSha256 = contentSha256.ToArray();
    }

    public HistoryRecordId RecordId { get; }
    public long RecordRowVersion { get; }
    public long AudioRowVersion { get; }
    public string RelativePath { get; }
    public HistoryAudioFormat Format { get; }
    public long VerifiedByteLength { get; }
    public ReadOnlyMemory<byte> ContentSha256 { get; }
}
