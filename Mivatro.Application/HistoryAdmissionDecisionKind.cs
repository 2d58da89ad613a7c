/*
 * Accepted is the default 0; each trailing alias reuses an earlier value, so NotSaved equals
 * DoNotSave.
 */
namespace Mivatro.Application;

public enum HistoryAdmissionDecisionKind
{
    Accepted,
    StorageUnavailable,
    ReadOnly,
    DoNotSave,
    LowSpace,
    CapacityExceeded,
    ProductRootUnavailable,
    Stale,
    NotSaved = DoNotSave,
    Unavailable = StorageUnavailable,
    FreeSpaceLow = LowSpace,
    UnavailableForRecording = Stale
}
