/*
 * Holds the time limits used for environment readiness checks in one immutable record, and
 * supplies a shared default set of values.
 */
namespace Mivatro.Application;

public sealed record EnvironmentReadinessOptions(
    TimeSpan DebounceDelay,
    TimeSpan DeviceEnumerationTimeout,
    TimeSpan DeviceOpenTimeout,
    TimeSpan FirstValidFrameTimeout,
    TimeSpan LevelSamplingWindow,
    TimeSpan PassiveRefreshTimeout,
    TimeSpan FullCheckTimeout,
    TimeSpan SuccessfulSnapshotTimeToLive)
{
    /// <summary>
    /// Built once and shared. Because the type is a record, a caller that needs different limits
    /// can copy it with a with-expression.
    /// </summary>
    public static EnvironmentReadinessOptions Default { get; } = new(
        DebounceDelay: TimeSpan.FromMilliseconds(250),
        DeviceEnumerationTimeout: TimeSpan.FromSeconds(2),
        DeviceOpenTimeout: TimeSpan.FromSeconds(3),
        FirstValidFrameTimeout: TimeSpan.FromMilliseconds(2500),
        LevelSamplingWindow: TimeSpan.FromMilliseconds(300),
        PassiveRefreshTimeout: TimeSpan.FromSeconds(3),
        FullCheckTimeout: TimeSpan.FromSeconds(8),
        SuccessfulSnapshotTimeToLive: TimeSpan.FromSeconds(30));
}
