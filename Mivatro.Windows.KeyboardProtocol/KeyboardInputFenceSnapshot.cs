/*
 * Pairs two snapshots of keyboard input counters with a check of whether the later one satisfies
 * the ordering and timing rules in Covers.
 */
namespace Mivatro.Windows.KeyboardProtocol;

public sealed record KeyboardInputFenceSnapshot(
    long Generation,
    long ExternalRevision,
    long SelfRevision,
    long SelfObservedAtTicks,
    uint SelfNativeTime,
    uint LastInputTime)
{
    /// <summary>
    /// True only if Generation and ExternalRevision are unchanged and SelfRevision increased. The
    /// after-snapshot's SelfObservedAtTicks must also lie within writeStarted..readStarted, and its
    /// SelfNativeTime must equal LastInputTime.
    /// </summary>
    public static bool Covers(
        KeyboardInputFenceSnapshot before,
        KeyboardInputFenceSnapshot after,
        TimeSpan writeStarted,
        TimeSpan readStarted) =>
        before.Generation == after.Generation &&
        before.ExternalRevision == after.ExternalRevision &&
        after.SelfRevision > before.SelfRevision &&
        after.SelfObservedAtTicks >= writeStarted.Ticks &&
        after.SelfObservedAtTicks <= readStarted.Ticks &&
        after.SelfNativeTime == after.LastInputTime;
}
