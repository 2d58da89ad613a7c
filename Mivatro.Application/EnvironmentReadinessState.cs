/*
 * Models environment readiness as a closed set of four states: not checked, checking, ready, or
 * refresh failed. The private constructor means only the nested records can derive from it, so
 * code matching on a state has just these cases to handle. Callers create states through the
 * static factories, which return the base type.
 */
namespace Mivatro.Application;

public abstract record EnvironmentReadinessState
{
    private EnvironmentReadinessState()
    {
    }

    public sealed record NotCheckedState : EnvironmentReadinessState;

    /// <summary>
    /// Keeps the prior snapshot during a check; it may be null.
    /// </summary>
    public sealed record CheckingState(
        EnvironmentReadinessSnapshot? PreviousSnapshot) : EnvironmentReadinessState;

    public sealed record ReadyState(
        EnvironmentReadinessSnapshot Snapshot) : EnvironmentReadinessState;

    /// <summary>
    /// Pairs the failure with the prior snapshot, which is null if none was given.
    /// </summary>
    public sealed record RefreshFailedState(
        EnvironmentReadinessSnapshot? PreviousSnapshot,
        ReadinessRefreshFailure Failure) : EnvironmentReadinessState;

    public static EnvironmentReadinessState NotChecked()
        => new NotCheckedState();

    public static EnvironmentReadinessState Checking(
        EnvironmentReadinessSnapshot? previousSnapshot)
        => new CheckingState(previousSnapshot);

    public static EnvironmentReadinessState Ready(
        EnvironmentReadinessSnapshot snapshot)
        => new ReadyState(snapshot);

    public static EnvironmentReadinessState RefreshFailed(
        EnvironmentReadinessSnapshot? previousSnapshot,
        ReadinessRefreshFailure failure)
        => new RefreshFailedState(previousSnapshot, failure);
}
