/*
 * Open-read results; Succeeded, Success, IntegrityFailure and AudioUnavailable all reuse earlier
 * values.
 */
namespace Mivatro.Application;

public enum HistoryAudioOpenReadStatus
{
    Opened,
    Missing,
    Rejected,
    Unavailable,
    Succeeded = Opened,
    Success = Opened,
    IntegrityFailure = Rejected,
    AudioUnavailable = Missing
}
