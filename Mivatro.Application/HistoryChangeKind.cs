/*
 * Lists the kinds of history change; each alias shares a value with one of the seven canonical
 * members, so an alias cannot be told apart at runtime.
 */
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
    PolicyChanged,
    PurgeRequested,
    RecordAdded = Added,
    Created = Added,
    Visible = Added,
    RecordDeleted = Removed,
    DeletePending = Removed,
    HistoryRefreshRequired = QueryMembershipChanged,
    /// <summary>
    /// HistoryRefreshRequired and RetentionSweepScheduled both equal QueryMembershipChanged, value
    /// 3, so a switch cannot give them separate cases.
    /// </summary>
    RetentionSweepScheduled = QueryMembershipChanged,
    RetentionPolicyChanged = PolicyChanged,
    CommandCommitted = Updated
}
