/*
 * Publishes admission, terminal and closure records for voice attempt history, and each overload
 * returns a boolean.
 */
namespace Mivatro.Application;

public interface IVoiceAttemptHistoryPublisher
{
    bool TryPublish(VoiceAttemptHistoryAdmission admission);

    bool TryPublish(VoiceAttemptHistoryTerminal terminal);

    bool TryPublish(VoiceAttemptHistoryClosure closure);
}
