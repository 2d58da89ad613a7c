/*
 * Permit results with Granted as the default 0; Stale equals RecordChanged and StorageUnavailable
 * equals Unavailable.
 */
namespace Mivatro.Application;

public enum HistoryAudioReadCommitPermitStatus
{
    Granted,
    Revoked,
    RecordChanged,
    AccountChanged,
    ReadOnly,
    Unavailable,
    Acquired = Granted,
    Success = Granted,
    Stale = RecordChanged,
    StorageUnavailable = Unavailable
}
