/*
 * Admission results; Acquired equals Granted, the default 0.
 */
namespace Mivatro.Application;

public enum HistoryRetryPriorityAdmissionStatus
{
    Granted,
    VoiceActive,
    Shutdown,
    Acquired = Granted
}
