#nullable enable

namespace Mivatro.Application;

/// <summary>
/// Provides the current immutable analytics envelope for outgoing events.
/// Implementations freeze hardware/display/runtime state and then adapt to UTC
/// with the same <see cref="IAnalyticsClock" /> used by the event body.
/// </summary>
public interface IAnalyticsContextSource
{
    /// <summary>Freeze ambient device/display/runtime state for an outgoing event.</summary>
    AnalyticsContext Snapshot(string? userId = null);

    /// <summary>Safe body clock for diagnostic events that must not read user IDs.</summary>
    AnalyticsInstant Now();

    /// <summary>
    /// Freeze one instant and one ambient context for one fire episode.
    /// </summary>
    public AnalyticsCaptureSnapshot Freeze(string? userId = null) =>
        new(Snapshot(userId), Now());
}
