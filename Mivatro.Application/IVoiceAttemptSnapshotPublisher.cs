/*
 * Publishes one voice attempt snapshot and returns whether it was accepted.
 */
namespace Mivatro.Application;

public interface IVoiceAttemptSnapshotPublisher
{
    bool TryPublish(VoiceAttemptSnapshot snapshot);
}
