/*
 * Emits voice startup stages as ETW events through one shared source, with IDs as "N"-format
 * strings and monotonic ticks, and does no work when no listener has enabled it.
 */
using System.Diagnostics.Tracing;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>Low-volume voice-path ETW stages correlated by gesture and bounded attempt identity.</summary>
[EventSource(Name = "Mivatro-VoiceStartup", Guid = "fb5c6609-519a-4c82-9c1a-a47799a4d5a1")]
public sealed class VoiceStartupTrace : EventSource
{
    public static VoiceStartupTrace Log { get; } = new();
    VoiceStartupTrace() { }

    [NonEvent]
    public static void Record(string stage, Guid gestureId, Guid attemptId = default, TimeProvider? clock = null, TimeSpan? observed = null)
    {
        // Without observed, time comes from clock or the system clock on the overlay-dismiss
        // deadline's origin.
        if (Log.IsEnabled()) Log.Stage(stage, gestureId.ToString("N"), attemptId.ToString("N"), (observed ?? KeyboardMonotonicClock.Now(clock ?? TimeProvider.System)).Ticks);
    }

    /// <summary>
    /// The WriteEvent id and argument order must match this signature.
    /// </summary>
    [Event(1, Level = EventLevel.Informational)] public void Stage(string stage, string gestureId, string attemptId, long monotonicTicks) =>
        WriteEvent(1, stage, gestureId, attemptId, monotonicTicks);
}
