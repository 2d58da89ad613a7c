/*
 * Undo results; Removed, Complete and Succeeded all equal Deleted, the default 0.
 */
namespace Mivatro.Application;

public enum DictionaryUndoStatus
{
    Deleted,
    AlreadyAbsent,
    Failed,
    NotAttempted,
    Unavailable,
    Removed = Deleted,
    Complete = Deleted,
    Succeeded = Deleted,
    AlreadyMissing = AlreadyAbsent,
    NotFound = AlreadyAbsent
}
