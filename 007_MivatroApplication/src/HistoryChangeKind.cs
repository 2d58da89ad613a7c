namespace Mivatro.Application;

/// <summary>
/// The default is Added, the first member.
/// </summary>
public enum HistoryChangeKind
{
    Added,
    Updated,
    Removed,
    QueryMembershipChanged,
    StorageCapabilityChanged,
    PolicyChanged
}
