/*
 * Records for canonical 16-bit PCM chunks and the stream end, tagged with attempt, owner
 * generation and sequence, plus gap flags.
 */
namespace Mivatro.Application;

public sealed record VoiceCanonicalPcmChunk(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    long ChunkSequence,
    ReadOnlyMemory<byte> Pcm16,
    bool GapBefore);

public sealed record VoiceCanonicalPcmEnd(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    long LastChunkSequence,
    bool Aborted,
    bool GapObserved);
