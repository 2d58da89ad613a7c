namespace Mivatro.Application;

/// <summary>
/// A do-not-save change in progress for one user: no new dictation of the user is admitted, and
/// the dictations listed in ActiveTargets are dropped. DeferredCompletion settles once they are.
/// </summary>
public sealed class HistoryIngressSuppression
{
    internal HistoryIngressSuppression(string userId, long generation, IReadOnlyList<HistoryActiveDeletionTarget> activeTargets)
    {
        UserId = userId;
        Generation = generation;
        ActiveTargets = activeTargets;
    }

    public string UserId { get; }
    public long Generation { get; }
    public IReadOnlyList<HistoryActiveDeletionTarget> ActiveTargets { get; }
    public HistoryDeferredCommand DeferredCompletion { get; } = new();
}
