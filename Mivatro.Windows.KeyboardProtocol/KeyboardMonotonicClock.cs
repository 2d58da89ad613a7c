namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>Canonical monotonic origin for the 250 millisecond overlay-dismiss deadline.</summary>
public static class KeyboardMonotonicClock
{
    /// <summary>Lifetime measured by arrival and admission remaining elapsed time.</summary>
    public static readonly TimeSpan OverlayDismissTimeout = TimeSpan.FromMilliseconds(250);

    public static TimeSpan Normalize(long timestamp, long frequency)
    {
        // Timestamps are non-negative raw counts; a zero or negative frequency would make the
        // division meaningless, so both are rejected up front.
        ArgumentOutOfRangeException.ThrowIfNegative(timestamp);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);
        // Int128 keeps timestamp times 10,000,000 from overflowing before division; e.g. 3,000,000
        // at 1,000,000 Hz yields 30,000,000 ticks, three seconds.
        return TimeSpan.FromTicks((long)((Int128)timestamp * TimeSpan.TicksPerSecond / frequency));
    }

    public static TimeSpan Now(TimeProvider timeProvider) =>
        Normalize(timeProvider.GetTimestamp(), timeProvider.TimestampFrequency);

    /// <summary>Normalizes raw listener arrival to the same origin used by native keyboard edges.</summary>
    public static TimeSpan FromListenerTime(long origin, long frequency, TimeSpan observed) =>
        Normalize(origin, frequency) + observed;
}
