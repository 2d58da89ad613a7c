namespace Mivatro.Application;

/// <summary>
/// The default is Applied. Duplicate and Stale are separate from Rejected.
/// </summary>
public enum HistoryFactWriteResult
{
    Applied,
    Duplicate,
    Stale,
    Rejected,
    Unavailable
}
