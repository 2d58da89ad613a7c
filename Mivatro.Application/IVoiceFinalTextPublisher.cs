/*
 * Publishes one final text commit and returns whether it was accepted.
 */
namespace Mivatro.Application;

public interface IVoiceFinalTextPublisher
{
    bool TryPublish(VoiceFinalTextCommit commit);
}
