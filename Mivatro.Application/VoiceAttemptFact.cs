/*
 * Defines the fact passed from a voice attempt timeline to a sink, the sink contract with a no-op
 * sink, and a non-empty attempt identifier.
 */
namespace Mivatro.Application;

using Mivatro.Domain;

public sealed record VoiceAttemptFact(string EventName, VoiceAttemptId AttemptId, IReadOnlyDictionary<string, string> Properties)
{
    public AnalyticsEvent? Event { get; init; }
}

public interface IVoiceAttemptAnalytics
{
    void Record(VoiceAttemptFact fact);
    /// <summary>
    /// Only Record must be implemented. The other members default to no-ops or a detached context.
    /// </summary>
    void RecordUnassociated(AnalyticsEvent fact) { }
    void Diagnostic(string code, string? eventId = null) { }
    AnalyticsContext Snapshot(string userId) => AnalyticsContext.Detached(userId);
}

public sealed class NullVoiceAttemptAnalytics : IVoiceAttemptAnalytics
{
    public void Record(VoiceAttemptFact fact) { }
}

public readonly record struct VoiceAttemptId
{
    public VoiceAttemptId(Guid value)
    {
        if (value == Guid.Empty) throw new ArgumentException("A voice attempt ID must not be empty.", nameof(value));
        Value = value;
    }

    public Guid Value { get; }
}
