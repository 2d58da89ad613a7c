/*
 * Publishes canonical PCM chunks and a separate end marker, each returning a boolean.
 */
namespace Mivatro.Application;

public interface IVoiceCanonicalPcmPublisher
{
    bool TryPublish(VoiceCanonicalPcmChunk chunk);

    bool TryPublish(VoiceCanonicalPcmEnd end);
}
