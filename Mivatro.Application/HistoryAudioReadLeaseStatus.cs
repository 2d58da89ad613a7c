/*
 * Lease results; Acquired and Success both equal Granted, the default 0.
 */
namespace Mivatro.Application;

public enum HistoryAudioReadLeaseStatus
{
    Granted,
    NotFound,
    RecordChanged,
    Rejected,
    AccountChanged,
    ReadOnly,
    Unavailable,
    Acquired = Granted,
    Success = Granted
}
