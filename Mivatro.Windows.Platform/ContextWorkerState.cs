/*
 * Worker lifecycle states; the values are explicit and skip 3, so keep the numbering.
 */
namespace Mivatro.Windows.Platform;

internal enum ContextWorkerState
{
    Absent = 0,
    Starting = 1,
    IdleClean = 2,
    Reading = 4,
    Draining = 5,
    Terminating = 6,
    Quarantined = 7,
    Backoff = 8,
}
