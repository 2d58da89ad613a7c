/*
 * Write results numbered Applied 0 to StorageFault 6; the many trailing names alias them, so
 * Persisted, Saved, Inserted and Updated all equal Applied.
 */
namespace Mivatro.Application;

public enum HistoryFactWriteResult
{
    Applied,
    Duplicate,
    Stale,
    Rejected,
    Unavailable,
    Conflict,
    StorageFault,
    Persisted = Applied,
    Saved = Applied,
    Inserted = Applied,
    Updated = Applied,
    AlreadyPersisted = Duplicate,
    AlreadySaved = Duplicate,
    Idempotent = Duplicate,
    NoOp = Duplicate,
    StaleGeneration = Stale,
    RejectedInvalidOperation = Rejected,
    InvalidRequest = Rejected,
    RejectedConflict = Conflict,
    ConflictPreserved = Conflict
}
