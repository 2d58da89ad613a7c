/*
 * Start results; NotAdmitted equals Rejected and StorageUnavailable equals Failed.
 */
namespace Mivatro.Application;

public enum HistoryAudioStartResult
{
    Started,
    Rejected,
    Failed,
    NotAdmitted = Rejected,
    StorageUnavailable = Failed
}
