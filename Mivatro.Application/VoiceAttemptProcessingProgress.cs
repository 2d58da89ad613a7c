
/*
 * Declares the publishing contracts for final text commits, canonical PCM chunks and end markers,
 * and attempt history events, each exposed through a bool-returning TryPublish.
 */
namespace Mivatro.Application;

public interface IVoiceFinalTextPublisher
{
    bool TryPublish(VoiceFinalTextCommit commit);
}

public interface IVoiceCanonicalPcmPublisher
{
    bool TryPublish(VoiceCanonicalPcmChunk chunk);
    bool TryPublish(VoiceCanonicalPcmEnd end);
}

public interface IVoiceAttemptHistoryPublisher
{
    bool TryPublish(VoiceAttemptHistoryAdmission admission);
    bool TryPublish(VoiceAttemptHistoryTerminal terminal);
    bool TryPublish(VoiceAttemptHistoryClosure closure);
}
